/*
 * Defines the styling contract for toolkit controls, made up of a color style, a light or dark
 * theme and a style manager, with enums for colors, corner rounding and text alignment.
 */
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace JalviNo.eShop.BaseLib.Toolkit
{
    public interface ISiControl
    {
        ColorStyle Style { get; set; }
        ThemeStyle Theme { get; set; }
        StyleManager StyleManager { get; set; }
    }
    public enum ColorStyle
    {
        Black, White, Silver, Blue, Green, Lime,
       Teal, Orange, Brown, Pink, Magenta, Purple, Red, Yellow
    }
    public enum RoundStyle
    {
        None, All, Left, Right, Top, Bottom
    }
    public enum TextAlign
    {
        /// <summary>
        /// Numbering starts at 1, so Center is 2 and Right is 3, while an uninitialized TextAlign
        /// holds 0, which names no member.
        /// </summary>
        Left = 1, Center, Right
    }
    public enum ThemeStyle
    {
        Light, Dark
    }
}
