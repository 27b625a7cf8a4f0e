/*
 * Groups a title-bar button's size, images and four per-state looks, where each state pairs an
 * opacity with a background colour and optional images. The constructor fills every state from
 * CustomForm's title-bar colours. The disabled state gets a lower alpha over the plain title-bar
 * colour.
 */
using System.Drawing;

namespace Desktop
{
    public class FormButtonStyle
    {
        public FormButtonStyle()
        {
            NormalState = new State
            {
                Alpha = 0.6f,
                Background = CustomForm.ColorTitleBar
            };
            HoverState = new State
            {
                Alpha = 0.6f,
                Background = CustomForm.ColorTitleBarHover
            };
            ActiveState = new State
            {
                Alpha = 0.6f,
                Background = CustomForm.ColorTitleBarActive
            };
            DisabledState = new State
            {
                Alpha = 0.38f,
                Background = CustomForm.ColorTitleBar
            };
        }

        public Size Size;
        public Bitmap Image1X;
        public Bitmap Image2X;
        public State NormalState;
        public State HoverState;
        public State ActiveState;
        public State DisabledState;
    }

    public sealed class State
    {
        /// <summary>
        /// States built without an Alpha value are drawn fully opaque.
        /// </summary>
        public float Alpha = 1;
        public Color Background;
        public Bitmap Image1X;
        public Bitmap Image2X;
    }
}
