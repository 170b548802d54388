namespace Rig.Generation;

/// One Rhino object exposed through the generated Document partial.
/// Name is the original Attributes.Name; Identifier is the collision-free
/// C# identifier; GeometryTypeName is obj.Geometry?.GetType().Name and may be
/// null.
internal readonly record struct DocumentComponentInfo(
    string Name,
    string Identifier,
    string? GeometryTypeName);
