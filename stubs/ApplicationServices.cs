// Stands in for AutoCAD's Autodesk.AutoCAD.ApplicationServices: the application, its one active document, modal dialogs and Idle.
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;

        /// <summary>The host runs everything on one thread, so the lock guards nothing here.</summary>
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Queues the text as typed input; it runs once no command is running.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Host.Queue(command, echoCommand);
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>Raised by the host each time it waits at the Command: prompt.</summary>
        public static event EventHandler Idle;

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
