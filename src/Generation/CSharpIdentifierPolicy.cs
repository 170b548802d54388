using System;
using System.Text;

namespace Rig.Generation;

/// <summary>
/// Turns a raw Rhino name into the pascalized C# identifier used by the generated accessors:
/// runs of letters and digits become words, each word starts upper-case, and a leading digit
/// gets an underscore. Uniqueness is <see cref="UniqueIdentifierResolver"/>'s concern.
/// </summary>
internal sealed class CSharpIdentifierPolicy
{
    public static readonly CSharpIdentifierPolicy Instance = new CSharpIdentifierPolicy();

    /// <summary>
    /// Separators split words and are dropped; later letters keep their case. Example: "2nd
    /// floor-slab" gives "_2ndFloorSlab". Null or separator-only input fails with a diagnostic.
    /// </summary>
    public bool TryCreate(string rawName, out string identifier, out string diagnostic)
    {
        var sb = new StringBuilder();
        var startOfWord = true;
        foreach (var c in rawName ?? string.Empty)
        {
            if (!char.IsLetterOrDigit(c))
            {
                startOfWord = true;
                continue;
            }

            sb.Append(startOfWord ? char.ToUpperInvariant(c) : c);
            startOfWord = false;
        }

        if (sb.Length == 0)
        {
            identifier = null;
            diagnostic = "the name has no letters or digits to make a C# identifier from";
            return false;
        }

        // A C# identifier cannot start with a digit.
        if (char.IsDigit(sb[0]))
            sb.Insert(0, '_');

        identifier = sb.ToString();
        diagnostic = null;
        return true;
    }
}
