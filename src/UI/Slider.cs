using Rig;

namespace Rig.UI;

public static class Slider
{
    // Eto Slider bound bidirectionally to a Signal<double>.
    // Signal is rounded to Int32 for the Eto Value property, which uses integer steps.
    public class For : Eto.Forms.Slider
    {
        public For(Signal<double> signal)
        {
            // Math.Round rounds halves to even, so 2.5 shows as 2 and 3.5 as 4. NaN or
            // out-of-range values throw.
            Value = Convert.ToInt32(Math.Round(signal.Value));
            signal.Subscribe(() => Value = Convert.ToInt32(Math.Round(signal.Value)));
            // Moving the slider writes a whole number, which drops any fraction in the signal.
            ValueChanged += (_, _) => signal.Value = Value;  // implicit double conversion
        }
    }
}
