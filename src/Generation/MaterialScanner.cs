using Rhino;
using Rhino.DocObjects;
using Microsoft.Extensions.Logging;
using Rig.Logging;

namespace Rig.Generation;

/// <summary>
/// One scanned material. <see cref="Name"/> is the original Rhino name (stored verbatim
/// in metadata), <see cref="Identifier"/> is the pascalized C# identifier used as the
/// property name on the generated accessor class.
/// </summary>
internal readonly record struct MaterialInfo(string Name, string Identifier);

/// <summary>
/// Scans a <see cref="RhinoDoc"/>'s render-material table.
///
/// <para>
/// Schema-specific like <see cref="LayerScanner"/>. Rhino 8's material table is a
/// flat const collection with no intrinsic parent/child hierarchy, which is what lets
/// this scanner reuse the base <see cref="IndexedCollectionScanner{TItem,TInfo}"/>
/// verbatim — contrast layers, which form a tree.
/// </para>
/// </summary>
internal sealed class MaterialScanner : IndexedCollectionScanner<Material, MaterialInfo>
{
    public MaterialScanner(CSharpIdentifierPolicy policy)
        : base(policy, Log.ForCategory(nameof(MaterialScanner)))
    {
    }

    protected override string EntityName => "material";

    /// <summary>
    /// This also covers a null doc; GetCount and GetItem run only after this returns true.
    /// </summary>
    protected override bool HasCollection(RhinoDoc doc) => doc?.Materials != null;

    protected override int GetCount(RhinoDoc doc) => doc.Materials.Count;

    protected override Material GetItem(RhinoDoc doc, int i) => doc.Materials[i];

    protected override bool IsDeleted(Material item) => item.IsDeleted;

    /// <summary>
    /// A null or blank name makes the base scan drop the material without a warning.
    /// </summary>
    protected override string GetName(Material item) => item.Name;

    protected override MaterialInfo CreateInfo(string name, string identifier)
        => new(name, identifier);

    /// <summary>
    /// Sorting on the identifier rather than the Rhino name makes the order match the emitted
    /// property names, independent of table index.
    /// </summary>
    protected override string GetSortKey(MaterialInfo info) => info.Identifier;
}
