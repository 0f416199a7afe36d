using System.Drawing;
using System.IO;
using SolnoRo.Core;

namespace SolnoRo.Palette
{
    internal static class RenletroLanguageIconLoader
    {
        /// <summary>
        /// Assets/lang_&lt;code&gt;.png beside the add-in, as the model icons; null when it is absent
        /// or unreadable, and the list then shows no image.
        /// </summary>
        public static Image Load(TranslationLanguageOption option)
        {
            string code = (option?.Code ?? "").Trim().ToLowerInvariant();
            string addInDirectory = Path.GetDirectoryName(typeof(RenletroLanguageIconLoader).Assembly.Location) ?? "";
            return code.Length == 0 ? null : RenletroPaletteModelIconLoader.LoadCopy(Path.Combine(addInDirectory, "Assets", "lang_" + code + ".png"));
        }
    }
}
