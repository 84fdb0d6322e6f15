// Stands in for AutoCAD's program: `acad.exe PLUGIN.dll [DRAWING]` opens the drawing (or a new one),
// lists its entities, loads the plug-in, calls Initialize, then runs typed commands at the Command:
// prompt while the Windows Forms message loop keeps palettes and dialogs live. QUIT or the end of
// input calls Terminate. Its one command of its own is LIST.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.AutoCAD
{
    public static class Host
    {
        private static readonly object gate = new object();
        /// <summary>Input sent while a command runs waits in pending until the command ends.</summary>
        private static readonly List<(string Text, bool Echo)> pending = new List<(string, bool)>(), queued = new List<(string, bool)>();
        private static BlockingCollection<string> typed;
        private static bool echoTyped;
        private static int inputsTaken;
        private static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        private static readonly List<IExtensionApplication> applications = new List<IExtensionApplication>();

        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: acad.exe PLUGIN.dll [DRAWING]");
                return;
            }
            System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // AutoCAD's UI thread owns the Windows Forms context before a plug-in loads, so that
            // continuations posted to it come back to this thread, not to a plug-in's worker thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            System.Windows.Forms.Application.ThreadException += (sender, e) => Console.WriteLine("\n" + e.Exception);
            BlockingCollection<string> console = typed = new BlockingCollection<string>();
            echoTyped = Console.IsInputRedirected;
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) console.Add(line);
                console.Add("QUIT");
            }) { IsBackground = true }.Start();
            Open(args.Length > 1 ? args[1] : null);
            Load(args[0]);
            Loop();
        }

        /// <summary>Opens the drawing, or a new one when the path is null, as the active document.</summary>
        public static void Open(string path)
        {
            Database database = new Database(path == null, true);
            if (path != null) database.ReadDwgFile(path, FileShare.Read, true, "");
            Core.Application.DocumentManager.MdiActiveDocument = new Document(database);
            Print(database.ModelSpace.Entities);
        }

        /// <summary>Closes the active document: none is open then, as at AutoCAD's start page.</summary>
        public static void Close() => Core.Application.DocumentManager.MdiActiveDocument = null;

        /// <summary>Loads the plug-in, registers its commands and initializes its extension applications.</summary>
        public static void Load(string path)
        {
            Assembly plugin = Assembly.LoadFrom(path);
            foreach (MethodInfo method in plugin.GetTypes().SelectMany(t => t.GetMethods()).Concat(typeof(Host).GetMethods()))
                foreach (CommandMethodAttribute attribute in CommandsOf(method))
                    commands[attribute.GlobalName] = method;
            foreach (Type type in plugin.GetTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
            {
                IExtensionApplication application = (IExtensionApplication)Instance(type);
                applications.Add(application);
                Guard(application.Initialize);
            }
        }

        private static IEnumerable<CommandMethodAttribute> CommandsOf(MethodInfo method)
        {
            // A method whose signature needs an assembly missing here (WPF under Mono) is no command.
            try { return method.GetCustomAttributes<CommandMethodAttribute>().ToList(); }
            catch (FileNotFoundException) { return Enumerable.Empty<CommandMethodAttribute>(); }
        }

        /// <summary>Takes these lines as the typed input from now on.</summary>
        public static void Input(params string[] lines)
        {
            typed = new BlockingCollection<string>();
            foreach (string line in lines) typed.Add(line);
            typed.CompleteAdding();
            echoTyped = true;
        }

        /// <summary>Runs these lines, and the input that they queue, at the Command: prompt.</summary>
        public static void Run(params string[] lines)
        {
            Input(lines);
            Loop();
        }

        /// <summary>Runs commands until the input ends, or until QUIT, which calls Terminate.</summary>
        private static void Loop()
        {
            string line;
            while ((line = ReadInput("\nCommand: ", true)) != null)
            {
                if (line.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                {
                    applications.ForEach(application => Guard(application.Terminate));
                    return;
                }
                Execute(line);
            }
        }

        private static void Execute(string line)
        {
            // "_" and "." ask for the English name and the built-in command; LISP is not evaluated.
            string name = line.Trim().TrimStart('_', '.');
            if (name.Length == 0 || name.StartsWith("(")) return;
            if (!commands.TryGetValue(name, out MethodInfo method))
            {
                Console.Write($"\nUnknown command \"{name.ToUpperInvariant()}\".  Press F1 for help.");
                return;
            }
            Guard(() => method.Invoke(method.IsStatic ? null : Instance(method.DeclaringType), null));
            // The selection is dropped once a command ends.
            Core.Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(new ObjectId[0]);
        }

        private static object Instance(Type type)
        {
            if (!instances.TryGetValue(type, out object instance))
                instances[type] = instance = Activator.CreateInstance(type);
            return instance;
        }

        /// <summary>An exception from a command or an event handler is printed and the host goes on.</summary>
        private static void Guard(Action action)
        {
            try { action(); }
            catch (System.Exception ex) { Console.WriteLine("\n" + ((ex as TargetInvocationException)?.InnerException ?? ex)); }
        }

        /// <summary>The next input line: queued input first, then the typed lines; null at the end of input.</summary>
        internal static string ReadInput(string prompt, bool atCommandPrompt = false)
        {
            if (atCommandPrompt) Guard(Core.Application.RaiseIdle);
            Console.Write(prompt);
            int taken = inputsTaken;
            while (true)
            {
                lock (gate)
                {
                    if (atCommandPrompt)
                    {
                        queued.AddRange(pending);
                        pending.Clear();
                    }
                    if (queued.Count > 0)
                    {
                        (string text, bool echo) = queued[0];
                        queued.RemoveAt(0);
                        if (echo) Console.Write(text);
                        inputsTaken++;
                        return text;
                    }
                }
                if (typed.TryTake(out string line, 10))
                {
                    if (echoTyped) Console.Write(line);
                    inputsTaken++;
                    return line;
                }
                if (typed.IsCompleted) return null;
                System.Windows.Forms.Application.DoEvents();
                // A palette asked for input meanwhile: prompt again.
                if (taken != inputsTaken) Console.Write(prompt);
                taken = inputsTaken;
            }
        }

        /// <summary>Splits the text into input lines, as a space or a newline ends each one in AutoCAD;
        /// an expression in parentheses stays whole.</summary>
        internal static void Queue(string text, bool echo)
        {
            StringBuilder word = new StringBuilder();
            int depth = 0;
            lock (gate)
            {
                foreach (char c in text)
                {
                    if (depth == 0 && (c == ' ' || c == '\n' || c == '\r'))
                    {
                        pending.Add((word.ToString(), echo));
                        word.Clear();
                        continue;
                    }
                    depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                    word.Append(c);
                }
                if (word.Length > 0) pending.Add((word.ToString(), echo));
            }
        }

        [CommandMethod("LIST")]
        public static void List()
        {
            PromptSelectionResult result = Core.Application.DocumentManager.MdiActiveDocument.Editor.GetSelection();
            if (result.Status == PromptStatus.OK)
                Print(result.Value.GetObjectIds().Select(id => (Entity)id.Target));
        }

        /// <summary>Prints each entity with its number in model space.</summary>
        private static void Print(IEnumerable<Entity> entities)
        {
            List<Entity> modelSpace = Core.Application.DocumentManager.MdiActiveDocument.Database.ModelSpace.Entities;
            foreach (Entity entity in entities)
                Console.Write($"\n{modelSpace.IndexOf(entity) + 1}: {entity}");
        }
    }
}
