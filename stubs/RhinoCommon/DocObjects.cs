// Stand-in for RhinoCommon's Rhino.DocObjects, written for Rig's build and the stand-in host:
// the document's objects, their attributes and the named table entries. Not Rhino's SDK.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

/// <summary>A named entry of one of the document's tables.</summary>
public abstract class ModelComponent
{
    public Guid Id { get; } = Guid.NewGuid();
    public int Index { get; internal set; } = -1;
    public string Name { get; set; }
    public bool IsDeleted { get; set; }
}

public class Layer : ModelComponent
{
    public Color Color { get; set; } = Color.Black;
    public int RenderMaterialIndex { get; set; } = -1;
}

public class Material : ModelComponent
{
    public static Material DefaultMaterial { get; } = new Material { Name = "Default" };

    public Color DiffuseColor { get; set; } = Color.White;
    public double Transparency { get; set; }
}

public class InstanceDefinition : ModelComponent
{
    internal List<RhinoObject> Objects { get; } = new();

    public RhinoObject[] GetObjects() => Objects.ToArray();
}

public class ViewInfo : ModelComponent { }

public class ConstructionPlane : ModelComponent { }

public class Group : ModelComponent { }

public class DimensionStyle : ModelComponent { }

public class Linetype : ModelComponent { }

public class HatchPattern : ModelComponent { }

public class HistoryRecord { }

public enum ObjectColorSource
{
    ColorFromLayer,
    ColorFromObject,
    ColorFromMaterial,
    ColorFromParent,
}

public enum ObjectMaterialSource
{
    MaterialFromLayer,
    MaterialFromObject,
    MaterialFromParent,
}

public class ObjectAttributes
{
    private Dictionary<string, string> _userStrings = new();

    public string Name { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
    public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
    public int LayerIndex { get; set; }
    public int MaterialIndex { get; set; } = -1;
    public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy._userStrings = new Dictionary<string, string>(_userStrings);
        return copy;
    }

    public bool SetUserString(string key, string value)
    {
        if (value is null) _userStrings.Remove(key);
        else _userStrings[key] = value;
        return true;
    }

    public string GetUserString(string key) => _userStrings.GetValueOrDefault(key);

    public NameValueCollection GetUserStrings()
    {
        var all = new NameValueCollection();
        foreach (var (key, value) in _userStrings) all.Add(key, value);
        return all;
    }
}

public class RhinoObject
{
    internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes, bool isReference)
    {
        Id = id;
        Geometry = geometry;
        Attributes = attributes;
        IsReference = isReference;
    }

    public Guid Id { get; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; internal set; }
    public bool IsReference { get; }
}

public class ObjectEnumeratorSettings
{
    public bool NormalObjects { get; set; } = true;
    public bool ReferenceObjects { get; set; } = true;

    // The stand-in's objects are never hidden or locked: these two are kept, and select nothing more.
    public bool HiddenObjects { get; set; }
    public bool LockedObjects { get; set; } = true;
}

public class RhinoObjectEventArgs : EventArgs
{
    internal RhinoObjectEventArgs(RhinoObject theObject) => TheObject = theObject;

    public RhinoObject TheObject { get; }
}

public class RhinoReplaceObjectEventArgs : EventArgs
{
    internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject)
    {
        OldRhinoObject = oldObject;
        NewRhinoObject = newObject;
    }

    public RhinoObject OldRhinoObject { get; }
    public RhinoObject NewRhinoObject { get; }
}

public class RhinoModifyObjectAttributesEventArgs : EventArgs
{
    internal RhinoModifyObjectAttributesEventArgs(RhinoObject rhinoObject, ObjectAttributes oldAttributes)
    {
        RhinoObject = rhinoObject;
        OldAttributes = oldAttributes;
    }

    public RhinoObject RhinoObject { get; }
    public ObjectAttributes OldAttributes { get; }
}
