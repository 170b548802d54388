/*
 * Validates raw names through the supplied policy and keeps them unique per resolver instance:
 * every returned identifier is recorded, and a repeat gets a numeric suffix.
 */
using System;
using System.Collections.Generic;

namespace Rig.Generation;

/// <summary>
/// Turns raw Rhino item names into valid, unique C# identifiers.
/// </summary>
internal sealed class UniqueIdentifierResolver
{
    private readonly CSharpIdentifierPolicy _policy;
    private readonly HashSet<string> _used = new HashSet<string>(StringComparer.Ordinal);

    public UniqueIdentifierResolver(CSharpIdentifierPolicy policy)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    public bool TryResolve(string rawName, out string identifier, out string diagnostic)
    {
        if (!_policy.TryCreate(rawName, out identifier, out diagnostic))
            return false;

        var baseName = identifier;
        var suffix = 2;
        // Resolving "Wall" three times yields Wall, Wall_2, Wall_3, and ordinal comparison keeps
        // Wall and wall distinct.
        while (!_used.Add(identifier))
        {
            identifier = $"{baseName}_{suffix++}";
        }

        return true;
    }
}
