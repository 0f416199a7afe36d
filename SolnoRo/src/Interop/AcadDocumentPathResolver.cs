using System.IO;
using Autodesk.AutoCAD.ApplicationServices;

namespace SolnoRo.Interop
{
    public static class AcadDocumentPathResolver
    {
        /// <summary>
        /// A drawing never saved is named without a folder, e.g. "Drawing1.dwg", and gives "".
        /// </summary>
        public static string Resolve(Document document)
        {
            if (document == null || string.IsNullOrWhiteSpace(document.Name) || !Path.IsPathRooted(document.Name))
                return "";
            return Path.GetFullPath(document.Name);
        }
    }
}
