/*
 * Converts between CEF's device-independent coordinates and a control's screen pixels.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Desktop
{
    static class Scaling
    {
        public static Point Cef2Px(Point point, Control control)
        {
            using (var graphics = control.CreateGraphics())
            {
                return new Point((int) (point.X * graphics.DpiX / 96), (int) (point.Y * graphics.DpiY / 96));
            }
        }
    }
}
