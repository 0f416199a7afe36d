// Stand-in of the CAD host as a program (see README):
//   mono AcadHost.exe <plug-in dll> <drawing>
// loads the plug-in, calls its IExtensionApplication, opens the drawing and shows the main window.
// Standard input takes command lines: the plug-in's commands, OPEN <drawing>, SETVAR <name> <value>
// and QUIT. A point prompt reads the next line as x,y[,z]. What a command writes into a drawing is
// saved to the drawing file after the command.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Autodesk.AutoCAD
{
    public static class HostProgram
    {
        private static readonly BlockingCollection<string> Input = new BlockingCollection<string>();
        private static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<IExtensionApplication> Extensions = new List<IExtensionApplication>();
        private static Control _invoker;
        private static ListBox _entityList;

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("用法：mono AcadHost.exe <插件 dll> <图纸>");
                return 2;
            }
            var window = new Form { Text = "宿主替身", Width = 900, Height = 520 };
            _entityList = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
            window.Controls.Add(_entityList);
            AcadApp.MainWindow.Form = window;
            window.Load += delegate
            {
                LoadPlugin(args[0]);
                Execute("OPEN " + args[1]);
                new Thread(ReadInput) { IsBackground = true }.Start();
            };
            window.FormClosed += delegate { Terminate(); };
            System.Windows.Forms.Application.Run(window);
            return 0;
        }

        /// <summary>
        /// Loads the plug-in's commands and calls its IExtensionApplication on this thread, which
        /// then runs the queued command lines.
        /// </summary>
        public static void LoadPlugin(string path)
        {
            _invoker = new Control();
            _invoker.CreateControl();
            Assembly plugin = Assembly.LoadFrom(path);
            foreach (Type type in plugin.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods())
                {
                    var command = method.GetCustomAttribute<CommandMethodAttribute>();
                    if (command != null) Commands[command.GlobalName] = method;
                }
                if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    var extension = (IExtensionApplication)Activator.CreateInstance(type);
                    Extensions.Add(extension);
                    extension.Initialize();
                }
            }
        }

        public static void Terminate()
        {
            foreach (IExtensionApplication extension in Extensions) extension.Terminate();
            Extensions.Clear();
        }

        internal static void Queue(string commandLine)
        {
            _invoker.BeginInvoke(new Action(() => Execute(commandLine)));
        }

        internal static string ReadPromptLine()
        {
            return Input.Take();
        }

        /// <summary>
        /// Runs one command line: a plug-in command (a leading "_." or "_" is dropped), OPEN,
        /// SETVAR or QUIT.
        /// </summary>
        public static void Execute(string commandLine)
        {
            string line = (commandLine ?? "QUIT").Trim();
            if (line.Length == 0) return;
            string name = line.Split(' ')[0].TrimStart('_', '.');
            string argument = line.Substring(line.Split(' ')[0].Length).Trim();
            Console.WriteLine("命令: " + line);
            try
            {
                MethodInfo method;
                if (name.Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                    System.Windows.Forms.Application.Exit();
                else if (name.Equals("OPEN", StringComparison.OrdinalIgnoreCase))
                    AcadApp.DocumentManager.Open(argument);
                else if (name.Equals("SETVAR", StringComparison.OrdinalIgnoreCase))
                    ApplicationServices.Core.Application.SetSystemVariable(argument.Split(' ')[0], int.Parse(argument.Split(' ').Last()));
                else if (Commands.TryGetValue(name, out method))
                    method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
                else
                    Console.WriteLine("未知命令：" + name);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("命令失败：" + (ex.InnerException ?? ex).Message);
            }
            SaveDrawings();
        }

        private static void SaveDrawings()
        {
            foreach (var document in AcadApp.DocumentManager.OpenDocuments.Where(d => d.Database.Modified))
                DrawingFile.Save(document.Name, document.Database);
            var active = AcadApp.DocumentManager.MdiActiveDocument;
            if (_entityList == null || active == null) return;
            _entityList.FindForm().Text = "宿主替身 - " + active.Name;
            _entityList.Items.Clear();
            foreach (Entity entity in active.Database.ModelSpace.Entities)
            {
                var text = entity as DBText;
                var mtext = entity as MText;
                var point = text != null ? text.Position : mtext.Location;
                _entityList.Items.Add(string.Format("{0} {1} ({2:0.##}, {3:0.##})  {4}", text != null ? "TEXT" : "MTEXT", entity.Handle, point.X, point.Y, text != null ? text.TextString : mtext.Contents));
            }
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Input.Add(line);
                _invoker.BeginInvoke(new Action(RunInput));
            }
            Input.Add(null);
            _invoker.BeginInvoke(new Action(RunInput));
        }

        /// <summary>
        /// A point prompt may already have taken the line this call was queued for.
        /// </summary>
        private static void RunInput()
        {
            string line;
            if (Input.TryTake(out line)) Execute(line);
        }
    }
}
