/*
 * Binds an Eto color picker to a System.Drawing color signal in both directions, converting
 * between the two color types whenever either side changes.
 */
using Rig;

namespace Rig.UI;

public static class ColorPicker
{
    // Eto ColorPicker (native control) bound bidirectionally to a Signal<System.Drawing.Color>.
    public class For : Eto.Forms.ColorPicker
    {
        public For(Signal<System.Drawing.Color> signal)
        {
            Value = ToEto(signal.Value);
            signal.Subscribe(() => Value = ToEto(signal.Value));
            ValueChanged += (_, _) => signal.Value = ToSystem(Value);
        }

        /// <summary>
        /// Both conversions carry all four byte channels, alpha included, so transparency survives
        /// the round trip.
        /// </summary>
        private static Eto.Drawing.Color ToEto(System.Drawing.Color c) =>
            Eto.Drawing.Color.FromArgb(c.R, c.G, c.B, c.A);

        private static System.Drawing.Color ToSystem(Eto.Drawing.Color c) =>
            System.Drawing.Color.FromArgb(c.Ab, c.Rb, c.Gb, c.Bb);
    }
}
