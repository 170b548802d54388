namespace Rig.UI;

public static class TextBox
{
    // Eto TextBox bound bidirectionally to a Signal<string>.
    public class For : Eto.Forms.TextBox
    {
        public For(Signal<string> signal)
        {
            Text = signal.Value;
            signal.Subscribe(() => Text = signal.Value);
            // Every text change writes to the signal; an echo of an equal string is dropped.
            TextChanged += (_, _) => signal.Value = Text;
        }
    }
}
