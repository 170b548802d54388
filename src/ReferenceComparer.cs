using System.Runtime.CompilerServices;

namespace Rig;

// Compares reference objects by identity rather than value equality.
// Used as a dictionary key comparer when Computed nodes are used as keys.
internal sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
{
    public static readonly ReferenceComparer<T> Instance = new();

    public bool Equals(T? x, T? y)   => ReferenceEquals(x, y);
    /// <summary>
    /// Uses the identity hash, so any Equals or GetHashCode override on T is ignored.
    /// </summary>
    public int GetHashCode(T obj)    => RuntimeHelpers.GetHashCode(obj);
}
