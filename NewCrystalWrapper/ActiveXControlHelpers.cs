using System;
using System.Drawing;
using System.Windows.Forms;

namespace NewCrystalWrapper
{
    /// <summary>
    /// Colour and focus helpers that let InteropUserControl behave as an ActiveX control in a COM host.
    /// </summary>
    internal static class ActiveXControlHelpers
    {
        public static int GetOleColorFromColor(Color color)
        {
            return ColorTranslator.ToOle(color);
        }

        public static Color GetColorFromOleColor(int oleColor)
        {
            return ColorTranslator.FromOle(oleColor);
        }

        // Called when the control itself loses focus: Leave and validation follow as for a child.
        public static void HandleFocus(InteropUserControl control)
        {
            control.ValidationHandler(control, EventArgs.Empty);
        }

        // Wires the handler to the LostFocus of the control and of every control inside it.
        public static void WireUpHandlers(Control control, EventHandler handler)
        {
            control.LostFocus += handler;
            foreach (Control child in control.Controls)
            {
                WireUpHandlers(child, handler);
            }
        }
    }
}
