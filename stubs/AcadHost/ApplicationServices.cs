// Stand-in of the CAD host's application API (see README): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Window MainWindow { get; } = new Window();
        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;

        internal static void RaiseSystemVariableChanged(string name)
        {
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }
    }

    public sealed class DocumentCollection
    {
        private readonly List<Document> _documents = new List<Document>();

        public Document MdiActiveDocument { get; private set; }
        public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;

        /// <summary>
        /// Opens the drawing file, or activates it again when it is already open.
        /// </summary>
        public Document Open(string path)
        {
            string fullPath = System.IO.Path.GetFullPath(path);
            Document document = _documents.Find(d => string.Equals(d.Name, fullPath, StringComparison.OrdinalIgnoreCase));
            if (document == null)
            {
                document = new Document(fullPath, DrawingFile.Load(fullPath));
                _documents.Add(document);
            }
            MdiActiveDocument = document;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(document));
            return document;
        }

        internal IEnumerable<Document> OpenDocuments { get { return _documents; } }
    }

    public sealed class Document
    {
        internal Document(string name, Database database)
        {
            Name = name;
            Database = database;
            Editor = new Editor();
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }

        public DocumentLock LockDocument()
        {
            // The returned lock does nothing when disposed in this stub, whereas the host's
            // LockDocument really locks the drawing until the lock is disposed.
            return new DocumentLock();
        }

        /// <summary>
        /// Queues the text as a command line, run after the current command ends.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The activate, wrapUpInactiveDoc and echoCommand arguments are ignored in this stub;
            // the host honours them, for instance echoing the command when echoCommand is true.
            HostProgram.Queue(command);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        // COLORTHEME 0 is the dark theme, as the host starts.
        private static readonly Dictionary<string, object> Variables =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "COLORTHEME", 0 } };

        public static object GetSystemVariable(string name)
        {
            object value;
            if (!Variables.TryGetValue(name, out value))
                throw new ArgumentException("未知系统变量：" + name);
            return value;
        }

        public static void SetSystemVariable(string name, object value)
        {
            Variables[name] = value;
            ApplicationServices.Application.RaiseSystemVariableChanged(name);
        }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }
}
