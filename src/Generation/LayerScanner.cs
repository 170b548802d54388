using Rhino;
using Rhino.DocObjects;
using Microsoft.Extensions.Logging;
using Rig.Logging;

namespace Rig.Generation;

/// <summary>
/// One scanned layer. <see cref="Name"/> is the original Rhino name (stored verbatim in
/// metadata for round-trip), <see cref="Identifier"/> is the pascalized C# identifier used
/// as the property name on the generated accessor class.
/// </summary>
internal readonly record struct LayerInfo(string Name, string Identifier);

/// <summary>
/// Scans a <see cref="RhinoDoc"/>'s layer table and produces a sorted list of
/// <see cref="LayerInfo"/> records suitable for emitting as C# source.
///
/// <para>
/// This scanner is deliberately schema-specific. Extend by copying the pattern (another
/// instance of <see cref="IndexedCollectionScanner{TItem,TInfo}"/>) for materials /
/// views / named elements; don't try to unify them.
/// </para>
/// </summary>
internal sealed class LayerScanner : IndexedCollectionScanner<Layer, LayerInfo>
{
    public LayerScanner(CSharpIdentifierPolicy policy)
        : base(policy, Log.ForCategory(nameof(LayerScanner)))
    {
    }

    protected override string EntityName => "layer";

    /// <summary>
    /// The null-conditional also covers a null doc; the other hooks run only after this returns
    /// true.
    /// </summary>
    protected override bool HasCollection(RhinoDoc doc) => doc?.Layers != null;

    protected override int GetCount(RhinoDoc doc) => doc.Layers.Count;

    protected override Layer GetItem(RhinoDoc doc, int i) => doc.Layers[i];

    protected override bool IsDeleted(Layer item) => item.IsDeleted;

    /// <summary>
    /// This is the layer's own name, not its full path, so same-named layers under different
    /// parents reach the resolver as equal names.
    /// </summary>
    protected override string GetName(Layer item) => item.Name;

    protected override LayerInfo CreateInfo(string name, string identifier)
        => new(name, identifier);

    /// <summary>
    /// Output follows identifier order, not layer-table index.
    /// </summary>
    protected override string GetSortKey(LayerInfo info) => info.Identifier;
}
