// Stand-in of the CAD host's geometry and editor API (see README): only the members the plug-in calls.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    using Autodesk.AutoCAD.Geometry;

    /// <summary>
    /// Only two prompt statuses exist in this stub; the host's enumeration also has others, such as
    /// None, Error and Keyword.
    /// </summary>
    public enum PromptStatus
    {
        OK,
        Cancel
    }

    public sealed class PromptPointOptions
    {
        public PromptPointOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public sealed class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public Point3d Value { get; }
    }

    public sealed class Editor
    {
        /// <summary>
        /// Reads the next command line as x,y[,z]; an empty or unreadable line cancels.
        /// </summary>
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            System.Console.WriteLine(options.Message);
            string[] parts = (HostProgram.ReadPromptLine() ?? "").Split(',');
            var values = new double[3];
            if (parts.Length < 2 || parts.Length > 3)
                return new PromptPointResult(PromptStatus.Cancel, new Point3d());
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[i]))
                    return new PromptPointResult(PromptStatus.Cancel, new Point3d());
            }
            return new PromptPointResult(PromptStatus.OK, new Point3d(values[0], values[1], values[2]));
        }
    }
}
