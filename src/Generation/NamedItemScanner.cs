/*
 * Collects named items from a Rhino document's tables and the keys of its string table, and pairs
 * each source name with a C# identifier. Each table scan adapts its table to ScanIndexed by
 * supplying a count, an index accessor, an include filter, a name selector and a label for
 * warnings. Document strings go through their own loop over keys. Every scan builds a fresh
 * UniqueIdentifierResolver from the shared policy, skips blank names and names the resolver
 * rejects, and returns its entries sorted ordinally by identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rig.Logging;

namespace Rig.Generation;

internal sealed class NamedItemScanner
{
    /// <summary>
    /// The field is itself named Log, so the static factory class has to be written out in full as
    /// Rig.Logging.Log.
    /// </summary>
    private static readonly ILogger Log = Rig.Logging.Log.ForCategory("NamedItemScanner");

    private readonly CSharpIdentifierPolicy _policy;

    public NamedItemScanner(CSharpIdentifierPolicy policy)
    {
        // A null policy is rejected here, so every later scan can build its resolvers from it.
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    public IReadOnlyList<NamedItemInfo> ScanBlocks(RhinoDoc doc)
    {
        // A null document or a null table gives an empty list rather than an exception; each scan
        // method follows the same rule.
        InstanceDefinitionTable? table = doc?.InstanceDefinitions;
        if (table is null)
        {
            return Array.Empty<NamedItemInfo>();
        }

        return ScanIndexed(
            table.Count,
            index => table[index],
            item => !item.IsDeleted,
            item => item.Name,
            "block");
    }

    public IReadOnlyList<NamedItemInfo> ScanNamedViews(RhinoDoc doc)
    {
        NamedViewTable? table = doc?.NamedViews;
        if (table is null)
        {
            return Array.Empty<NamedItemInfo>();
        }

        return ScanIndexed(
            table.Count,
            index => table[index],
            _ => true,
            item => item.Name,
            "named view");
    }

    public IReadOnlyList<NamedItemInfo> ScanNamedConstructionPlanes(RhinoDoc doc)
    {
        NamedConstructionPlaneTable? table = doc?.NamedConstructionPlanes;
        if (table is null)
        {
            return Array.Empty<NamedItemInfo>();
        }

        return ScanIndexed(
            table.Count,
            index => table[index],
            _ => true,
            item => item.Name,
            "named CPlane");
    }

    public IReadOnlyList<NamedItemInfo> ScanGroups(RhinoDoc doc)
    {
        GroupTable? table = doc?.Groups;
        if (table is null)
        {
            return Array.Empty<NamedItemInfo>();
        }

        // Groups are looked up with FindIndex, which can return null. The filter therefore checks
        // for null first and then asks the table whether that group's own index is deleted.
        return ScanIndexed(
            table.Count,
            index => table.FindIndex(index),
            item => item is not null && !table.IsDeleted(item.Index),
            item => item.Name,
            "group");
    }

    public IReadOnlyList<NamedItemInfo> ScanDimStyles(RhinoDoc doc)
    {
        DimStyleTable? table = doc?.DimStyles;
        if (table is null)
        {
            return Array.Empty<NamedItemInfo>();
        }

        return ScanIndexed(
            table.Count,
            index => table[index],
            item => !item.IsDeleted,
            item => item.Name,
            "dim style");
    }

    public IReadOnlyList<NamedItemInfo> ScanLinetypes(RhinoDoc doc)
    {
        LinetypeTable? table = doc?.Linetypes;
        if (table is null)
        {
            return Array.Empty<NamedItemInfo>();
        }

        return ScanIndexed(
            table.Count,
            index => table[index],
            item => !item.IsDeleted,
            item => item.Name,
            "linetype");
    }

    public IReadOnlyList<NamedItemInfo> ScanHatchPatterns(RhinoDoc doc)
    {
        HatchPatternTable? table = doc?.HatchPatterns;
        if (table is null)
        {
            return Array.Empty<NamedItemInfo>();
        }

        return ScanIndexed(
            table.Count,
            index => table[index],
            item => !item.IsDeleted,
            item => item.Name,
            "hatch pattern");
    }

    public IReadOnlyList<NamedItemInfo> ScanLayouts(RhinoDoc doc)
    {
        // Layouts come from the page views array rather than a table, and PageName supplies their
        // name; a null document or a null Views gives an empty list.
        RhinoPageView[]? pages = doc?.Views?.GetPageViews();
        if (pages is null)
        {
            return Array.Empty<NamedItemInfo>();
        }

        return ScanIndexed(
            pages.Length,
            index => pages[index],
            item => item is not null,
            item => item.PageName,
            "layout");
    }

    /// <summary>
    /// Scans the keys of the document's key/value string table.
    /// </summary>
    public IReadOnlyList<NamedItemInfo> ScanDocumentStrings(RhinoDoc doc)
    {
        StringTable? table = doc?.Strings;
        if (table is null)
        {
            return Array.Empty<NamedItemInfo>();
        }

        var entries = new List<NamedItemInfo>();
        var resolver = new UniqueIdentifierResolver(_policy);

        for (int index = 0; index < table.Count; index++)
        {
            string key = table.GetKey(index);
            // Blank or whitespace-only keys are skipped. Otherwise the raw key is kept as the
            // source name.
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            // A key the resolver rejects is logged together with the resolver's diagnostic and
            // left out of the result.
            if (!resolver.TryResolve(key, out string identifier, out string diagnostic))
            {
                Log.LogWarning("Skipping document string '{Key}' - {Diagnostic}", key, diagnostic);
                continue;
            }

            entries.Add(new NamedItemInfo(key, identifier));
        }

        return SortedEntries(entries);
    }

    /// <summary>
    /// Checks run in this order for each index: a null item, the include filter, a blank name, then
    /// identifier resolution. An item that fails any check is skipped, and the loop moves on.
    /// </summary>
    private IReadOnlyList<NamedItemInfo> ScanIndexed<TItem>(
        int count,
        Func<int, TItem?> getItem,
        Func<TItem, bool> includeItem,
        Func<TItem, string?> getName,
        string entityName)
    {
        var entries = new List<NamedItemInfo>();
        // A new resolver per call keeps whatever it tracks limited to this one list, so separate
        // scans never affect each other.
        var resolver = new UniqueIdentifierResolver(_policy);

        for (int index = 0; index < count; index++)
        {
            TItem? item = getItem(index);
            if (item is null || !includeItem(item))
            {
                continue;
            }

            string? sourceName = getName(item);
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                continue;
            }

            if (!resolver.TryResolve(sourceName, out string identifier, out string diagnostic))
            {
                Log.LogWarning("Skipping {EntityName} '{Name}' - {Diagnostic}", entityName, sourceName, diagnostic);
                continue;
            }

            entries.Add(new NamedItemInfo(sourceName, identifier));
        }

        return SortedEntries(entries);
    }

    private static List<NamedItemInfo> SortedEntries(List<NamedItemInfo> entries)
    {
        // Sorts in place with an ordinal comparison, so uppercase sorts before lowercase. For
        // example, the identifiers "alpha", "Beta" and "Alpha" come out as "Alpha", "Beta",
        // "alpha". The same list instance is then returned.
        entries.Sort(static (left, right) =>
            StringComparer.Ordinal.Compare(left.Identifier, right.Identifier));

        return entries;
    }
}
