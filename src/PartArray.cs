namespace Rig;

// A ComponentArray of Parts that also participates in the IPartArray
// tracking interface.
public abstract class PartArray<T> : ComponentArray<T>, IPartArray where T : Part
{
    /// <summary>
    /// These explicit members route the tracking interface to this array's indexer, DropItem and
    /// Count.
    /// </summary>
    Part IPartArray.GetTrackedItem(int index) => this[index];
    void IPartArray.DropTrackedItem(int index) => DropItem(index);
    Computed<int> IPartArray.Count => Count;
}
