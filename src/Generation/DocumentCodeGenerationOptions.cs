/*
 * Holds the settings that steer document code generation, which are the target project folder, the
 * root namespace, the class and file names, and one switch per section. Validate is the gate that
 * the generator calls before it touches the file system.
 */
namespace Rig.Generation;

/// Configuration that drives <see cref="DocumentCodeGenerator.Generate"/>.
/// ProjectDirectory, RootNamespace, ClassName, and FileName
/// identify where the Document partial class should be written; the
/// Generate* flags let a caller turn sections off.
internal sealed record DocumentCodeGenerationOptions(
    string ProjectDirectory,
    string RootNamespace,
    string ClassName = "Document",
    string FileName = "Document.cs",
    bool GenerateObjects = true,
    bool GenerateLayers = true,
    bool GenerateMaterials = true,
    bool GenerateBlocks = true,
    bool GenerateNamedViews = true,
    bool GenerateNamedConstructionPlanes = true,
    bool GenerateGroups = true,
    bool GenerateDimStyles = true,
    bool GenerateLinetypes = true,
    bool GenerateHatchPatterns = true,
    bool GenerateLayouts = true,
    bool GenerateDocumentStrings = true,
    bool IncludeReferenceObjects = false)
{
  /// <summary>
  /// Throws ArgumentException for the first of the four required strings that is null, empty or
  /// whitespace-only. It checks them in the order ProjectDirectory, RootNamespace, ClassName,
  /// FileName, so only that first failure is reported. The generator calls this inside its outer
  /// try, so the exception is logged there and never reaches its caller.
  /// </summary>
  public void Validate()
  {
    if (string.IsNullOrWhiteSpace(ProjectDirectory))
    {
      throw new ArgumentException("ProjectDirectory must be provided.", nameof(ProjectDirectory));
    }
    if (string.IsNullOrWhiteSpace(RootNamespace))
    {
      throw new ArgumentException("RootNamespace must be provided.", nameof(RootNamespace));
    }
    if (string.IsNullOrWhiteSpace(ClassName))
    {
      throw new ArgumentException("ClassName must be provided.", nameof(ClassName));
    }
    if (string.IsNullOrWhiteSpace(FileName))
    {
      throw new ArgumentException("FileName must be provided.", nameof(FileName));
    }
  }
}
