using Rig;

namespace Rig.UI;

public static class DropDown
{
    // Eto DropDown bound bidirectionally to a Signal<T>.
    // Items are taken from the control's DataStore.
    // Selection re-syncs whenever the signal changes or the control finishes loading.
    public class For<T> : Eto.Forms.DropDown
    {
        public For(Signal<T> signal)
        {
            // The constructor applies no initial selection, because DataStore may not be set yet;
            // LoadComplete applies it instead.
            signal.Subscribe(() => ApplySelection(signal.Value));

            SelectedIndexChanged += (_, _) => {
                // Cast throws if any DataStore item is not a T.
                var items = DataStore?.Cast<T>().ToList();
                // When nothing is selected (-1) or the index is out of range, the signal is left
                // unchanged.
                if (items is not null && SelectedIndex >= 0 && SelectedIndex < items.Count)
                    signal.Value = items[SelectedIndex];
            };

            // Sync selection once the control has loaded.
            LoadComplete += (_, _) => ApplySelection(signal.Value);
        }

        private void ApplySelection(T value)
        {
            var items = DataStore?.Cast<T>().ToList();
            if (items is null) return;
            var index = items.FindIndex(item => EqualityComparer<T>.Default.Equals(item, value));
            // A value missing from the items leaves the current selection unchanged.
            if (index >= 0) SelectedIndex = index;
        }
    }
}
