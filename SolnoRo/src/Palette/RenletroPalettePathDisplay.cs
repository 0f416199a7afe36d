/*
 * Fits a file path into a pixel width for a font, as measured by TextRenderer. It keeps the file
 * name whole and cuts the directory part from its end, putting "..." in its place.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SolnoRo.Palette
{
    internal static class RenletroPalettePathDisplay
    {
        public static string Format(string path, Font font, int maxWidth)
        {
            if (string.IsNullOrWhiteSpace(path) || font == null || maxWidth <= 0)
            {
                return path ?? "";
            }

            if (TextRenderer.MeasureText(path, font).Width <= maxWidth)
            {
                return path;
            }

            var fileName = Path.GetFileName(path);
            var directory = path.Substring(0, path.Length - fileName.Length);
            // The longest directory prefix is tried first, one character shorter per pass. A
            // prefix of 0 gives "..." plus the name, and if even that is too wide, the bare file
            // name is returned.
            for (var prefixLength = directory.Length; prefixLength >= 0; prefixLength--)
            {
                var candidate = directory.Substring(0, prefixLength) + "..." + fileName;
                if (TextRenderer.MeasureText(candidate, font).Width <= maxWidth)
                {
                    return candidate;
                }
            }

            return fileName;
        }
    }
}
