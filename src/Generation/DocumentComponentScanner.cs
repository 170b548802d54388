using Microsoft.Extensions.Logging;
using Rhino;

namespace Rig.Generation;

/// Enumerates the document's Rhino objects and resolves each one's
/// Attributes.Name to a collision-free C# identifier. Duplicate names
/// are skipped to keep a single source of truth: the getter cannot
/// disambiguate which object the user meant otherwise.
internal sealed class DocumentComponentScanner
{
  private static readonly ILogger Log = Logging.Log.ForCategory(nameof(DocumentComponentScanner));

  private readonly CSharpIdentifierPolicy _policy;
  private readonly bool _includeReferenceObjects;

  public DocumentComponentScanner(CSharpIdentifierPolicy policy, bool includeReferenceObjects = false)
  {
    _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    _includeReferenceObjects = includeReferenceObjects;
  }

  public IReadOnlyList<DocumentComponentInfo> Scan(RhinoDoc doc)
  {
    List<DocumentComponentInfo> results = new List<DocumentComponentInfo>();
    if (doc == null)
    {
      return results;
    }

    UniqueIdentifierResolver resolver = new UniqueIdentifierResolver(_policy);
    // Names are compared ordinally, so "Wall" and "wall" both count as distinct. When names repeat
    // exactly, the first object in table enumeration order wins.
    HashSet<string> seenNames = new HashSet<string>(StringComparer.Ordinal);

    Rhino.FileIO.CommonComponentTable<Rhino.DocObjects.RhinoObject> table = doc.Objects;

    foreach (Rhino.DocObjects.RhinoObject obj in table)
    {
      // Reference objects are excluded unless IncludeReferenceObjects is set.
      if (!_includeReferenceObjects && obj.IsReference)
      {
        continue;
      }

      // Objects with null Attributes or a blank name get no member.
      string? name = obj.Attributes?.Name;
      if (string.IsNullOrWhiteSpace(name))
      {
        continue;
      }

      // The getter is keyed on the original name; duplicates must be skipped so the
      // user can never access an object the generator could not disambiguate.
      if (!seenNames.Add(name))
      {
        continue;
      }

      // The name is already recorded in seenNames, so later objects with the same name stay
      // skipped even when this one is rejected.
      if (!resolver.TryResolve(name, out string identifier, out string diagnostic))
      {
        Log.LogWarning("Skipping object '{Name}' - {Diagnostic}", name, diagnostic);
        continue;
      }

      string? geometryTypeName = obj.Geometry?.GetType().Name;
      results.Add(new DocumentComponentInfo(name, identifier, geometryTypeName));
    }

    // Sorting by identifier makes the output order independent of table enumeration order.
    results.Sort(
        static (DocumentComponentInfo a, DocumentComponentInfo b) =>
            StringComparer.Ordinal.Compare(a.Identifier, b.Identifier));

    return results;
  }
}
