namespace Rig;

// What the ChangeTracker needs from a PartArray: its reactive count and
// the items it creates or drops as that count grows or shrinks.
internal interface IPartArray
{
    Computed<int> Count { get; }
    Part GetTrackedItem(int index);
    /// <summary>
    /// The tracker drops items from the highest index downward.
    /// </summary>
    void DropTrackedItem(int index);
}
