/*
 * Binds an Eto checkbox to a boolean signal in both directions; an indeterminate (null) check
 * state is written as false.
 */
namespace Rig.UI;

public static class CheckBox
{
    // Eto CheckBox bound bidirectionally to a Signal<bool>.
    public class For : Eto.Forms.CheckBox
    {
        public For(Signal<bool> signal)
        {
            Checked = signal.Value;
            signal.Subscribe(() => Checked = signal.Value);
            CheckedChanged += (_, _) => signal.Value = Checked ?? false;
        }
    }
}
