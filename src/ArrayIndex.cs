/*
 * Wraps the integer position handed to each array item at construction.
 */
namespace Rig;

public sealed class ArrayIndex
{
    public int Value { get; }
    internal ArrayIndex(int value) => Value = value;
}
