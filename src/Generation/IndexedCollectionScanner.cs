using Rhino;
using Microsoft.Extensions.Logging;

namespace Rig.Generation;

/// <summary>
/// Template-method base for scanners that walk a <see cref="RhinoDoc"/> Rhino-indexed
/// collection and project each live element to a small info record.
///
/// <para>
/// Concrete scanners override the hooks below. The base handles:
/// </para>
/// <list type="bullet">
/// <item><description>Null-safety on the collection / null-item / IsDeleted cases.</description></item>
/// <item><description>Collision resolution via <see cref="UniqueIdentifierResolver"/>, logging
/// a warning per skipped item.</description></item>
/// <item><description>A stable ordinal sort by <see cref="GetSortKey"/> — important so
/// regenerating on an unchanged document produces byte-identical output.</description></item>
/// </list>
/// </summary>
internal abstract class IndexedCollectionScanner<TItem, TInfo>
{
    protected readonly CSharpIdentifierPolicy Policy;
    private readonly ILogger _log;

    /// <summary>Human-readable singular name used in log messages, e.g. "layer".</summary>
    protected abstract string EntityName { get; }

    protected abstract bool HasCollection(RhinoDoc doc);
    protected abstract int GetCount(RhinoDoc doc);
    protected abstract TItem? GetItem(RhinoDoc doc, int index);
    protected abstract bool IsDeleted(TItem item);
    protected abstract string? GetName(TItem item);
    protected abstract TInfo CreateInfo(string name, string identifier);
    protected abstract string GetSortKey(TInfo info);

    protected IndexedCollectionScanner(CSharpIdentifierPolicy policy, ILogger log)
    {
        Policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _log = log;
    }

    /// <summary>
    /// A missing collection yields an empty list. Null, deleted or unnamed items are left out, as
    /// are names that fail resolution; only resolution failures are logged.
    /// </summary>
    public IReadOnlyList<TInfo> Scan(RhinoDoc doc)
    {
        var result = new List<TInfo>();
        if (!HasCollection(doc)) return result;

        // A fresh resolver for each scan, so clashes are only detected within this one collection.
        var resolver = new UniqueIdentifierResolver(Policy);
        // GetCount is re-read on every iteration, and GetItem is only reached for indices below
        // it.
        for (int i = 0; i < GetCount(doc); i++)
        {
            var item = GetItem(doc, i);
            if (item == null) continue;
            if (IsDeleted(item)) continue;

            var name = GetName(item);
            // Null or whitespace names are dropped without a warning, so name is non-null past
            // this check.
            if (string.IsNullOrWhiteSpace(name)) continue;

            if (!resolver.TryResolve(name!, out var identifier, out var diagnostic))
            {
                _log.LogWarning("Skipping {EntityName} '{Name}' - {Diagnostic}",
                    EntityName, name, diagnostic);
                continue;
            }

            result.Add(CreateInfo(name!, identifier!));
        }

        // Deterministic ordering: sort by the subclass-provided key with ordinal
        // comparison so generation is byte-identical across OS / locale.
        result.Sort((a, b) => string.CompareOrdinal(GetSortKey(a), GetSortKey(b)));
        return result;
    }
}
