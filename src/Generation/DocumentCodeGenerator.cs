/*
 * Turns an open Rhino document into a generated C# partial class file inside a project folder.
 * Generation runs only when that folder holds a .csproj named after the root namespace. Each
 * enabled section is then scanned on its own, and any failure there just empties that section. The
 * twelve lists are bundled into a DocumentSnapshot, emitted as source and handed to the writer.
 * Except for a null options or writer, every error is logged rather than thrown.
 */
using Microsoft.Extensions.Logging;
using Rhino;

namespace Rig.Generation;

/// Orchestrates document scanning, C# emission, and file writing for the
/// csproj-local Document partial class.
internal static class DocumentCodeGenerator
{
  private static readonly ILogger Log = Logging.Log.ForCategory(nameof(DocumentCodeGenerator));

  /// Convenience overload: it generates the default csproj-local path.
  /// ProjectDirectory and RootNamespace are required; the rest follow
  /// DocumentCodeGenerationOptions defaults.
  public static void Generate(RhinoDoc doc, string projectDirectory, string rootNamespace)
  {
    // A null document or a null or empty path or namespace returns quietly here. A whitespace-only
    // value passes this check and is rejected later by Validate, which gets logged.
    if (doc == null || string.IsNullOrEmpty(projectDirectory) || string.IsNullOrEmpty(rootNamespace))
    {
      return;
    }

    DocumentCodeGenerationOptions options = new DocumentCodeGenerationOptions(
        projectDirectory,
        rootNamespace,
        ClassName: "Document",
        FileName: "Document.cs");

    // A new file-system writer is created on every call through this overload.
    Generate(doc, options, new FileSystemGeneratedFileWriter());
  }

  public static void Generate(
      RhinoDoc doc,
      DocumentCodeGenerationOptions options,
      FileSystemGeneratedFileWriter writer,
      CSharpEmitter? emitter = null,
      CSharpIdentifierPolicy? identifierPolicy = null)
  {
    // Null options or writer are caller errors and throw before the try block. A null document is
    // instead treated as nothing to do.
    if (options == null)
    {
      throw new ArgumentNullException(nameof(options));
    }
    if (writer == null)
    {
      throw new ArgumentNullException(nameof(writer));
    }
    if (doc == null)
    {
      return;
    }

    try
    {
      options.Validate();

      // The csproj name is derived from RootNamespace, not searched for. For example, directory
      // "proj/Demo" with namespace "Demo" expects "proj/Demo/Demo.csproj".
      string expectedCsproj = Path.Combine(options.ProjectDirectory, options.RootNamespace + ".csproj");

      // Without that exact file nothing is written. Only a debug message is logged, so calling
      // this for unrelated folders is harmless.
      if (!File.Exists(expectedCsproj))
      {
        Log.LogDebug("Skipping document generation: no '{Csproj}' found in '{Dir}'.",
            options.RootNamespace + ".csproj", options.ProjectDirectory);
        return;
      }

      // One policy instance is shared by every scanner. The single NamedItemScanner below serves
      // all nine named-item sections.
      CSharpIdentifierPolicy policy = identifierPolicy ?? CSharpIdentifierPolicy.Instance;
      NamedItemScanner named = new NamedItemScanner(policy);

      // Per-section isolation: a single throwing scanner must not nuke the entire
      // document partial. On failure (or when the section is disabled by options)
      // the section falls back to an empty list and the rest of the partial still
      // emits.
      IReadOnlyList<DocumentComponentInfo> objects = Safely(
          section: "objects",
          enabled: options.GenerateObjects,
          scan: () => new DocumentComponentScanner(policy, options.IncludeReferenceObjects).Scan(doc),
          fallback: Array.Empty<DocumentComponentInfo>());

      IReadOnlyList<LayerInfo> layers = Safely(
          section: "layers",
          enabled: options.GenerateLayers,
          scan: () => new LayerScanner(policy).Scan(doc),
          fallback: Array.Empty<LayerInfo>());

      IReadOnlyList<MaterialInfo> materials = Safely(
          section: "materials",
          enabled: options.GenerateMaterials,
          scan: () => new MaterialScanner(policy).Scan(doc),
          fallback: Array.Empty<MaterialInfo>());

      // The named-item sections use the overload that supplies an empty NamedItemInfo array as
      // fallback.
      IReadOnlyList<NamedItemInfo> blocks = Safely(
          section: "blocks",
          enabled: options.GenerateBlocks,
          scan: () => named.ScanBlocks(doc));

      IReadOnlyList<NamedItemInfo> namedViews = Safely(
          section: "named views",
          enabled: options.GenerateNamedViews,
          scan: () => named.ScanNamedViews(doc));

      IReadOnlyList<NamedItemInfo> namedCPlanes = Safely(
          section: "named CPlanes",
          enabled: options.GenerateNamedConstructionPlanes,
          scan: () => named.ScanNamedConstructionPlanes(doc));

      IReadOnlyList<NamedItemInfo> groups = Safely(
          section: "groups",
          enabled: options.GenerateGroups,
          scan: () => named.ScanGroups(doc));

      IReadOnlyList<NamedItemInfo> dimStyles = Safely(
          section: "dim styles",
          enabled: options.GenerateDimStyles,
          scan: () => named.ScanDimStyles(doc));

      IReadOnlyList<NamedItemInfo> linetypes = Safely(
          section: "linetypes",
          enabled: options.GenerateLinetypes,
          scan: () => named.ScanLinetypes(doc));

      IReadOnlyList<NamedItemInfo> hatchPatterns = Safely(
          section: "hatch patterns",
          enabled: options.GenerateHatchPatterns,
          scan: () => named.ScanHatchPatterns(doc));

      IReadOnlyList<NamedItemInfo> layouts = Safely(
          section: "layouts",
          enabled: options.GenerateLayouts,
          scan: () => named.ScanLayouts(doc));

      IReadOnlyList<NamedItemInfo> documentStrings = Safely(
          section: "document strings",
          enabled: options.GenerateDocumentStrings,
          scan: () => named.ScanDocumentStrings(doc));

      // The lists are passed by position, so this order must match the DocumentSnapshot
      // constructor.
      DocumentSnapshot snapshot = new DocumentSnapshot(
          objects,
          layers,
          materials,
          blocks,
          namedViews,
          namedCPlanes,
          groups,
          dimStyles,
          linetypes,
          hatchPatterns,
          layouts,
          documentStrings);

      string source;
      // Emission has its own catch so that a failed emit returns before Write. This leaves any
      // existing generated file untouched.
      try
      {
        source = (emitter ?? new CSharpEmitter()).Emit(snapshot, options);
      }
      catch (Exception ex)
      {
        Log.LogError(ex, "Code emission failed for {FileName}; skipping write.", options.FileName);
        return;
      }

      // The counts are logged only when the writer reports that it wrote the file.
      bool written = writer.Write(options.ProjectDirectory, options.FileName, source);

      if (written)
      {
        Log.LogInformation(
            "Generated {FileName} with {ObjectCount} object(s), {LayerCount} layer(s), {MaterialCount} material(s), {BlockCount} block(s), {NamedViewCount} named view(s), {NamedCPlaneCount} named CPlane(s), {GroupCount} group(s), {DimStyleCount} dim style(s), {LinetypeCount} linetype(s), {HatchPatternCount} hatch pattern(s), {LayoutCount} layout(s), {DocStringCount} document string(s).",
            options.FileName,
            objects.Count,
            layers.Count,
            materials.Count,
            blocks.Count,
            namedViews.Count,
            namedCPlanes.Count,
            groups.Count,
            dimStyles.Count,
            linetypes.Count,
            hatchPatterns.Count,
            layouts.Count,
            documentStrings.Count);
      }
    }
    catch (Exception ex)
    {
      // This catches validation errors, file-system errors from the csproj check and anything
      // thrown by the writer, so generation never throws past this point.
      Log.LogError(ex, "Failed to generate {FileName}", options.FileName);
    }
  }

  private static IReadOnlyList<NamedItemInfo> Safely(
      string section,
      bool enabled,
      Func<IReadOnlyList<NamedItemInfo>> scan)
      => Safely(section, enabled, scan, Array.Empty<NamedItemInfo>());

  /// <summary>
  /// This is the isolation wrapper for one section. A disabled section returns the fallback without
  /// invoking scan. Because the scanner lambdas construct their scanner objects, nothing is even
  /// constructed in that case.
  /// </summary>
  private static IReadOnlyList<T> Safely<T>(
      string section,
      bool enabled,
      Func<IReadOnlyList<T>> scan,
      IReadOnlyList<T> fallback)
  {
    if (!enabled)
    {
      return fallback;
    }
    try
    {
      // A null result from a scanner is replaced by the fallback. This keeps every list non-null
      // for the Count calls in the summary log.
      return scan() ?? fallback;
    }
    catch (Exception ex)
    {
      // The exception is logged with the section label and the fallback is used, so the other
      // sections still emit.
      Log.LogError(ex, "Failed to scan {Section}; continuing without it.", section);
      return fallback;
    }
  }
}
