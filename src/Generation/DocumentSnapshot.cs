using Rhino;
using Rhino.DocObjects;
using Microsoft.Extensions.Logging;
using Rig.Logging;

namespace Rig.Generation;

/// <summary>
/// Baseline scanned info for any named/indexed Rhino element that surfaces on the
/// accessor class as a <c>&lt;Identifier&gt;Id</c> constant: blocks, named views, named
/// construction planes, groups, dimstyles, linetypes, hatch patterns, layouts, and
/// document-level strings.
/// </summary>
internal readonly record struct NamedItemInfo(string Name, string Identifier);

/// <summary>
/// Unified view of every named/indexed Rhino element the generated accessor exposes,
/// scanned from a single document.
/// </summary>
internal sealed record DocumentSnapshot(
    IReadOnlyList<DocumentComponentInfo> Objects,
    IReadOnlyList<LayerInfo> Layers,
    IReadOnlyList<MaterialInfo> Materials,
    IReadOnlyList<NamedItemInfo> Blocks,
    IReadOnlyList<NamedItemInfo> NamedViews,
    IReadOnlyList<NamedItemInfo> NamedConstructionPlanes,
    IReadOnlyList<NamedItemInfo> Groups,
    IReadOnlyList<NamedItemInfo> DimStyles,
    IReadOnlyList<NamedItemInfo> Linetypes,
    IReadOnlyList<NamedItemInfo> HatchPatterns,
    IReadOnlyList<NamedItemInfo> Layouts,
    IReadOnlyList<NamedItemInfo> DocumentStrings);
