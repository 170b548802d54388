namespace Rig.Rendering;

/// <summary>
/// Where the parts' geometry goes: drawn by the preview conduit, or added to the
/// document as reference or as normal objects.
/// </summary>
public enum RenderTarget
{
    /// <summary>
    /// Only Reference sets the reference flag when objects are added.
    /// </summary>
    Preview,
    Reference,
    Document
}
