/*
 * Looks up entries in the active Rhino document's tables by name, for use by components. Each
 * nested base gives subclasses a protected static lookup that reads Rhino.RhinoDoc.ActiveDoc at
 * call time, so the result follows whichever document is currently active. When no document is
 * active, every lookup returns null. Material, named view and construction plane searches return
 * an index, and a negative index is turned into null.
 */
using Rhino.DocObjects;

namespace Rig;

/// <summary>
/// Bases for looking up Rhino document table entries by name from a Component.
/// </summary>
public abstract class Document
{
    /// <summary>
    /// A protected constructor means only subclasses can create it; the nested bases use only
    /// static members and need no outer instance.
    /// </summary>
    protected Document() { }

    public abstract class LayersBase
    {
        protected static Layer? FindByName(string name)
            => Rhino.RhinoDoc.ActiveDoc?.Layers.FindName(name);
    }

    public abstract class MaterialsBase
    {
        protected static Material? FindByName(string name)
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            // Without an active document there is no table to search, so null is returned before
            // any lookup.
            if (doc is null) return null;
            var index = doc.Materials.Find(name, true);
            // A negative index means no match, and it is mapped to null instead of being used to
            // index the table.
            return index < 0 ? null : doc.Materials[index];
        }
    }

    public abstract class BlocksBase
    {
        protected static InstanceDefinition? FindByName(string name)
            => Rhino.RhinoDoc.ActiveDoc?.InstanceDefinitions.Find(name);
    }

    public abstract class NamedViewsBase
    {
        protected static ViewInfo? FindByName(string name)
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc is null) return null;
            var index = doc.NamedViews.FindByName(name);
            return index < 0 ? null : doc.NamedViews[index];
        }
    }

    public abstract class NamedConstructionPlanesBase
    {
        protected static ConstructionPlane? FindByName(string name)
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc is null) return null;
            var index = doc.NamedConstructionPlanes.Find(name);
            return index < 0 ? null : doc.NamedConstructionPlanes[index];
        }
    }

    public abstract class GroupsBase
    {
        protected static Group? FindByName(string name)
            => Rhino.RhinoDoc.ActiveDoc?.Groups.FindName(name);
    }

    public abstract class DimStylesBase
    {
        protected static DimensionStyle? FindByName(string name)
            => Rhino.RhinoDoc.ActiveDoc?.DimStyles.FindName(name);
    }

    public abstract class LinetypesBase
    {
        protected static Linetype? FindByName(string name)
            => Rhino.RhinoDoc.ActiveDoc?.Linetypes.FindName(name);
    }

    public abstract class HatchPatternsBase
    {
        protected static HatchPattern? FindByName(string name)
            => Rhino.RhinoDoc.ActiveDoc?.HatchPatterns.FindName(name);
    }

    public abstract class LayoutsBase
    {
        protected static Rhino.Display.RhinoPageView? FindByName(string name)
            => Rhino.RhinoDoc.ActiveDoc?.Views.GetPageViews()
                .FirstOrDefault(p => p.PageName == name);
    }

    public abstract class DocumentStringsBase
    {
        protected static string? GetValue(string key)
            => Rhino.RhinoDoc.ActiveDoc?.Strings.GetValue(key);
    }
}
