/*
 * Holds the title, border and sizing measurements and the per-button styles for a custom-drawn
 * window, and derives the client-area padding from them. When the window is maximized, the border
 * width comes from the x offset of the maximized position instead of the configured raw width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Desktop
{
    public sealed class FormStyle
    {
        public FormStyle()
        {
            MenuButton = new FormButtonStyle();
            MinimizeButton = new FormButtonStyle();
            MaximizeButton = new FormButtonStyle();
            CloseButton = new FormButtonStyle();
            RestoreButton = new FormButtonStyle();
        }

        public Padding TitlePadding;
        public Font TitleFont;
        public Color TitleColor;

        public int SizingBorderWidth;
        public int SizingCornerOffset;


        public FormButtonStyle MenuButton;
        public FormButtonStyle MinimizeButton;
        public FormButtonStyle MaximizeButton;
        public FormButtonStyle CloseButton;
        public FormButtonStyle RestoreButton;

        /// <summary>
        /// Can be set from outside but is read only through BorderWidth.
        /// </summary>
        public int RawBorderWidth { private get; set; }

        public int TitleHeight { get; set; }

        public int BorderWidth(object maximized, Win32.POINT maximizedPos)
        {
            // Convert.ToBoolean accepts a bool, a "True" string or a nonzero number as maximized,
            // and treats null as not maximized.
            if (!Convert.ToBoolean(maximized))
                return RawBorderWidth;
            else
                return Math.Abs(maximizedPos.x);
        }
        public Padding ClientAreaPadding(object maximized, Win32.POINT maximizedPos)
        {
            int bord = BorderWidth(maximized, maximizedPos);
            // For example, a border of 8 and a TitleHeight of 30 give left 8, top 38, right 8 and
            // bottom 8.
            return new Padding(bord, bord + TitleHeight, bord, bord);
        }
    }
}
