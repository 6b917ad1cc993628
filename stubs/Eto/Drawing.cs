// Replacement of Eto.Drawing (Eto.Forms is not served by NuGet): only the members
// DorveRia calls, each handing on to System.Drawing.
namespace Eto.Drawing
{
    public struct Color
    {
        public System.Drawing.Color ControlObject { get; private set; }

        public static Color FromArgb(int red, int green, int blue, int alpha = 255)
        {
            return new Color { ControlObject = System.Drawing.Color.FromArgb(alpha, red, green, blue) };
        }
    }

    /// <summary>
    /// This stub has only None and Bold, whereas Eto's FontStyle is a flags enum that also has
    /// Italic.
    /// </summary>
    public enum FontStyle
    {
        None,
        Bold,
    }

    public class FontFamily
    {
        public FontFamily(System.Drawing.FontFamily family)
        {
            ControlObject = family;
        }

        public System.Drawing.FontFamily ControlObject { get; }
    }

    public static class FontFamilies
    {
        public static FontFamily Monospace => new FontFamily(System.Drawing.FontFamily.GenericMonospace);
    }

    public class Font
    {
        public Font(FontFamily family, float size, FontStyle style = FontStyle.None)
        {
            var native = style == FontStyle.Bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular;
            ControlObject = new System.Drawing.Font(family.ControlObject, size, native);
        }

        public System.Drawing.Font ControlObject { get; }
    }

    public struct Padding
    {
        public Padding(int horizontal, int vertical)
        {
            ControlObject = new System.Windows.Forms.Padding(horizontal, vertical, horizontal, vertical);
        }

        public System.Windows.Forms.Padding ControlObject { get; }
    }
}
