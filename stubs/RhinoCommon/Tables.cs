// Stand-in for RhinoCommon's document tables (Rhino.FileIO, Rhino.DocObjects.Tables), written for
// Rig's build and the stand-in host: tables hold and find their entries and raise the document's events.
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public class CommonComponentTable<T> : IEnumerable<T> where T : class
    {
        private protected readonly List<T> Items = new();

        public int Count => Items.Count;

        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The shape the named tables share: entries added, indexed and found by name.</summary>
    public class RhinoDocCommonTable<T> : FileIO.CommonComponentTable<T> where T : ModelComponent
    {
        /// <summary>
        /// No check is made on the name, so an entry whose name is already in use is added anyway,
        /// whereas Rhino's layer table, for one, returns -1 for a duplicate name.
        /// </summary>
        public int Add(T item)
        {
            item.Index = Items.Count;
            Items.Add(item);
            return item.Index;
        }

        public T FindName(string name) => Items.FirstOrDefault(i => !i.IsDeleted && i.Name == name);

        private protected int IndexOfName(string name) => FindName(name)?.Index ?? -1;
    }

    public class LayerTable : RhinoDocCommonTable<Layer>
    {
        public int CurrentLayerIndex { get; set; }
    }

    public class MaterialTable : RhinoDocCommonTable<Material>
    {
        public int Find(string materialName, bool ignoreDeletedMaterials)
            => ignoreDeletedMaterials ? IndexOfName(materialName) : Items.FindIndex(m => m.Name == materialName);
    }

    public class InstanceDefinitionTable : RhinoDocCommonTable<InstanceDefinition>
    {
        public InstanceDefinition Find(string instanceDefinitionName) => FindName(instanceDefinitionName);

        public InstanceDefinition FindId(Guid id) => Items.FirstOrDefault(d => d.Id == id && !d.IsDeleted);
    }

    public class NamedViewTable : RhinoDocCommonTable<ViewInfo>
    {
        public int FindByName(string name) => IndexOfName(name);
    }

    public class NamedConstructionPlaneTable : RhinoDocCommonTable<ConstructionPlane>
    {
        public int Find(string name) => IndexOfName(name);
    }

    public class GroupTable : RhinoDocCommonTable<Group>
    {
        public Group FindIndex(int groupIndex) => groupIndex >= 0 && groupIndex < Count ? this[groupIndex] : null;

        public bool IsDeleted(int groupIndex) => FindIndex(groupIndex)?.IsDeleted ?? true;
    }

    public class DimStyleTable : RhinoDocCommonTable<DimensionStyle> { }

    public class LinetypeTable : RhinoDocCommonTable<Linetype> { }

    public class HatchPatternTable : RhinoDocCommonTable<HatchPattern> { }

    /// <summary>The document's key/value strings, in the order their keys were first set.</summary>
    public class StringTable
    {
        private readonly List<KeyValuePair<string, string>> _entries = new();

        public int Count => _entries.Count;

        public string GetKey(int i) => _entries[i].Key;

        public string GetValue(string key) => _entries.FirstOrDefault(e => e.Key == key).Value;

        public string SetString(string key, string value)
        {
            var previous = GetValue(key);
            var index = _entries.FindIndex(e => e.Key == key);
            if (index >= 0) _entries[index] = new(key, value);
            else _entries.Add(new(key, value));
            return previous;
        }
    }

    public class ViewTable
    {
        private readonly List<RhinoPageView> _pages = new();

        public RhinoPageView[] GetPageViews() => _pages.ToArray();

        public RhinoPageView AddPageView(string title)
        {
            var page = new RhinoPageView(title);
            _pages.Add(page);
            return page;
        }

        /// <summary>The viewport's last frame: what the enabled conduits drew at the last <see cref="Redraw"/>.</summary>
        public DisplayPipeline LastFrame { get; private set; } = new();

        public void Redraw()
        {
            var frame = new DisplayPipeline();
            var bounds = new CalculateBoundingBoxEventArgs();
            var conduits = DisplayConduit.EnabledConduits;
            foreach (var conduit in conduits) conduit.CalculateBoundingBox(bounds);
            frame.BoundingBox = bounds.BoundingBox;
            foreach (var conduit in conduits) conduit.PostDrawObjects(new DrawEventArgs(frame));
            LastFrame = frame;
        }
    }

    public class ObjectTable : FileIO.CommonComponentTable<RhinoObject>
    {
        private readonly RhinoDoc _doc;

        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        /// <summary>
        /// The history record is ignored and the geometry is not checked, so invalid geometry is
        /// still added, whereas Rhino returns Guid.Empty when it cannot add the object.
        /// </summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes, HistoryRecord history, bool reference)
        {
            var obj = new RhinoObject(Guid.NewGuid(), geometry.Duplicate(), (attributes ?? new ObjectAttributes()).Duplicate(), reference);
            Items.Add(obj);
            RhinoDoc.OnAddRhinoObject(_doc, obj);
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => Items.FirstOrDefault(o => o.Id == id);

        /// <summary>
        /// Only NormalObjects and ReferenceObjects are read here, and other enumerator settings
        /// such as deleted, hidden or locked objects and the object type filter are ignored, unlike
        /// in Rhino.
        /// </summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
            => Items.Where(o => settings.NormalObjects && (settings.ReferenceObjects || !o.IsReference)).ToList();

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj is null || newAttributes is null) return false;
            var old = obj.Attributes;
            obj.Attributes = newAttributes.Duplicate();
            RhinoDoc.OnModifyObjectAttributes(_doc, obj, old);
            return true;
        }

        /// <summary>Puts new geometry under the object's id, as a new RhinoObject.</summary>
        public bool Replace(Guid objectId, GeometryBase geometry)
        {
            var old = FindId(objectId);
            if (old is null) return false;
            var replacement = new RhinoObject(objectId, geometry.Duplicate(), old.Attributes, old.IsReference);
            Items[Items.IndexOf(old)] = replacement;
            RhinoDoc.OnReplaceRhinoObject(_doc, old, replacement);
            return true;
        }

        /// <summary>Deletes a normal object; like Rhino, refuses reference objects (see <see cref="Purge"/>).</summary>
        public bool Delete(RhinoObject obj, bool quiet) => obj is not null && !obj.IsReference && Purge(obj);

        public bool Purge(RhinoObject rhinoObject)
        {
            if (rhinoObject is null || !Items.Remove(rhinoObject)) return false;
            RhinoDoc.OnDeleteRhinoObject(_doc, rhinoObject);
            return true;
        }
    }
}
