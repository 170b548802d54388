using Rig;

namespace Rig.UI;

public static class NumericSetter
{
    // NumericStepper bound bidirectionally to a Signal<double>. Preserves fractional values (e.g. 0.5).
    public class For : Eto.Forms.NumericStepper
    {
        public For(Signal<double> signal)
        {
            Value = signal.Value;
            signal.Subscribe(() => Value = signal.Value);
            // Setting Value raises ValueChanged, which writes back an equal value; Signal then
            // stops the loop.
            ValueChanged += (_, _) => signal.Value = Value;
        }
    }
}
