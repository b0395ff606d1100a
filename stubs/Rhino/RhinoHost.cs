// Stand-in for the CAD host program: opens the document, loads the plug-in as the host does and runs the lines typed at its command line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eto.Headless;
using Rhino.Commands;
using Application = Eto.Forms.Application;
using Command = Rhino.Commands.Command;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.PlugIns;

namespace Rhino.Host
{
    /// <summary>
    /// The stand-in host. <see cref="Run"/> makes the calling thread the UI thread: it opens (or creates)
    /// the document, creates the Eto application on the headless platform, loads the plug-in and pumps the
    /// UI queue until exit. Input lines arrive from any thread (<see cref="ReadStandardInput"/>,
    /// <see cref="Submit"/>); each is posted to the UI queue and handled there, one at a time; a command's
    /// prompt takes the next line as its answer.
    /// </summary>
    public sealed class RhinoHost : IDisposable
    {
        /// <summary>The plug-in file the host loads, beside the host's own assembly.</summary>
        public const string PlugInFileName = "CyreTra.dll";

        /// <summary>The plug-in's name as users see it.</summary>
        public const string PlugInDisplayName = "Melratia";

        private const string Help =
            "Lines: a command name ({0}); _Grasshopper, _PackageManager, _Open <path>, _Save, _SaveAs <path>, _Point x,y,z, _SelAll, _SelNone; " +
            "click <text>, rightclick <text>, type <text>, key <keys>, show [<title>], close [<title>]; exit.";

        private sealed class Line
        {
            internal string Text; // null: end of input (exit)
            internal bool Dropped; // the host exited before handling it
            internal readonly ManualResetEventSlim Handled = new ManualResetEventSlim(false);
        }

        private readonly object gate = new object();
        private readonly Queue<Line> lines = new Queue<Line>();
        private readonly List<Line> unhandled = new List<Line>();
        private readonly ManualResetEventSlim started = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim finished = new ManualResetEventSlim(false);
        private readonly string startPath;
        private readonly TextWriter output;
        private volatile Application app;
        private int uiThreadId = -1;
        private bool busy;       // UI thread: a line is being handled
        private int promptDepth; // UI thread: prompts waiting for their answer
        private bool exiting;    // UI thread: the shutdown has begun
        private volatile bool exitRequested;
        private Thread thread;   // set by Start

        /// <param name="documentPath">The document to open, or to create and save when no file exists; null: a new unsaved document.</param>
        /// <param name="output">Where everything written to the console goes while the host runs (null: the console itself).</param>
        public RhinoHost(string documentPath = null, TextWriter output = null)
        {
            startPath = string.IsNullOrWhiteSpace(documentPath) ? null : documentPath;
            this.output = output;
        }

        /// <summary>The loaded plug-in; null until loaded, or when loading failed.</summary>
        public PlugIn PlugIn { get; private set; }

        /// <summary>Why the host could not start or the plug-in did not load; null when all went well.</summary>
        public string StartError { get; private set; }

        /// <summary>The active document.</summary>
        public RhinoDoc Document => RhinoDoc.ActiveDoc;

        public bool HasExited => finished.IsSet;

        public bool ExitRequested => exitRequested;

        // ---- for tests ----

        /// <summary>
        /// Starts a host on a new background thread (its UI thread) and waits until the plug-in has loaded.
        /// Throws when the document cannot be opened or the plug-in does not load (the host has then exited).
        /// </summary>
        public static RhinoHost Start(string documentPath, TextWriter output = null, int timeoutMs = 60000)
        {
            var host = new RhinoHost(documentPath, output);
            Exception crash = null;
            host.thread = new Thread(() =>
            {
                try { host.Run(); }
                catch (Exception ex) { crash = ex; }
            }) { IsBackground = true, Name = "Rhino UI" };
            host.thread.Start();
            if (!host.started.Wait(timeoutMs))
                throw new TimeoutException("The host did not start in time.");
            if (crash != null)
                throw new InvalidOperationException("The host failed to start.", crash);
            if (host.StartError != null || host.PlugIn == null)
            {
                host.Exit(timeoutMs);
                throw new InvalidOperationException(host.StartError ?? "The plug-in did not load.");
            }
            return host;
        }

        /// <summary>
        /// Hands the host one input line and waits until it is handled: the command has returned (and the UI
        /// work it queued meanwhile has run), or it waits at a prompt for the next line. False on time-out
        /// or when the host has exited. Not on the UI thread.
        /// </summary>
        public bool Submit(string line, int timeoutMs = 30000)
        {
            if (line == null)
                throw new ArgumentNullException(nameof(line));
            RequireOtherThread();
            var entry = Enqueue(line);
            return entry.Handled.Wait(timeoutMs) && !entry.Dropped;
        }

        /// <summary>Runs <paramref name="func"/> on the UI thread and returns its result; exceptions reach the caller.</summary>
        public T OnUiThread<T>(Func<T> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));
            if (Environment.CurrentManagedThreadId == uiThreadId)
                return func();
            if (HasExited || app == null)
                throw new InvalidOperationException("The host is not running.");
            return app.Invoke(func);
        }

        /// <summary>Runs <paramref name="action"/> on the UI thread; exceptions reach the caller.</summary>
        public void OnUiThread(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            OnUiThread(() => { action(); return true; });
        }

        /// <summary>Exits as the <c>exit</c> line does (shutdown hooks, then quit) and waits for the UI thread to end. Not on the UI thread.</summary>
        public bool Exit(int timeoutMs = 30000)
        {
            RequireOtherThread();
            RequestExit();
            return thread != null ? thread.Join(timeoutMs) : finished.Wait(timeoutMs);
        }

        public void Dispose()
        {
            if (!HasExited && Environment.CurrentManagedThreadId != uiThreadId)
                Exit();
        }

        // ---- the program ----

        /// <summary>Reads standard input on a background thread, one line per input line; end of input exits.</summary>
        public void ReadStandardInput()
        {
            var reader = new Thread(() =>
            {
                try
                {
                    string text;
                    while ((text = Console.In.ReadLine()) != null)
                        Enqueue(text);
                }
                catch (IOException)
                {
                    // Input closed under us: the same as its end.
                }
                RequestExit();
            }) { IsBackground = true, Name = "Standard input" };
            reader.Start();
        }

        /// <summary>Asks the host to exit once the line being handled is done (any thread). A waiting prompt is cancelled.</summary>
        public void RequestExit()
        {
            exitRequested = true;
            Enqueue(null);
        }

        /// <summary>Runs the host on the calling thread, which becomes the UI thread, until exit; returns the exit code.</summary>
        public int Run()
        {
            uiThreadId = Environment.CurrentManagedThreadId;
            var previousOut = Console.Out;
            var previousReadLine = GetBaseClass.ReadLine;
            var previousRunner = RhinoApp.ScriptRunner;
            if (output != null)
                Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                string documentLine = OpenStartDocument();
                if (documentLine == null)
                    return 1;
                // Grasshopper is installed in this host: its kernel loads with the host, its editor on _Grasshopper.
                Grasshopper.Instances.LoadFromHost();
                app = new Application(new HeadlessPlatform());
                GetBaseClass.ReadLine = ReadPromptAnswer;
                RhinoApp.ScriptRunner = RunScript;
                app.AsyncInvoke(() => LoadPlugIn(documentLine));
                app.Run();
                return 0;
            }
            finally
            {
                GetBaseClass.ReadLine = previousReadLine;
                RhinoApp.ScriptRunner = previousRunner;
                if (output != null)
                {
                    Console.Out.Flush();
                    Console.SetOut(previousOut);
                }
                lock (gate)
                {
                    finished.Set();
                    foreach (var line in unhandled)
                    {
                        line.Dropped = line.Text != null;
                        line.Handled.Set();
                    }
                    unhandled.Clear();
                    lines.Clear();
                    Monitor.PulseAll(gate);
                }
                started.Set();
            }
        }

        private string OpenStartDocument()
        {
            try
            {
                if (startPath == null)
                {
                    RhinoDoc.Create();
                    return "Document: new, not saved";
                }
                bool exists = File.Exists(startPath);
                var doc = exists ? RhinoDoc.Open(startPath) : RhinoDoc.Create(startPath);
                return "Document: " + doc.Path + (exists ? " (opened)" : " (created)");
            }
            catch (Exception ex) when (ex is FormatException || ex is IOException || ex is UnauthorizedAccessException)
            {
                StartError = $"Unable to open {startPath}: {ex.Message}";
                RhinoApp.WriteLine(StartError);
                return null;
            }
        }

        private void LoadPlugIn(string documentLine)
        {
            try
            {
                var assembly = FindPlugInAssembly();
                var plugIn = PlugIn.Load(assembly, out string message);
                if (plugIn == null)
                {
                    StartError = $"Unable to load {PlugInFileName}: {(string.IsNullOrEmpty(message) ? "the plug-in's load hook failed" : message)}";
                    RhinoApp.WriteLine(StartError);
                }
                else
                {
                    PlugIn = plugIn;
                    var name = assembly.GetName();
                    RhinoApp.WriteLine($"{PlugInDisplayName} plug-in loaded ({name.Name} {name.Version}); commands: {CommandNames()}");
                }
            }
            catch (Exception ex)
            {
                var detail = ex is ReflectionTypeLoadException load && load.LoaderExceptions.Length > 0 ? load.LoaderExceptions[0] : ex;
                StartError = $"Unable to load {PlugInFileName}: {detail}";
                RhinoApp.WriteLine(StartError);
            }
            RhinoApp.WriteLine(documentLine);
            started.Set();
            PostIfLinesLeft();
        }

        private static Assembly FindPlugInAssembly()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(RhinoHost).Assembly.Location) ?? AppContext.BaseDirectory, PlugInFileName);
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(path);
        }

        private static string CommandNames()
        {
            var names = PlugIn.All.SelectMany(p => p.Commands).Select(c => c.EnglishName).ToList();
            return names.Count == 0 ? "(none)" : string.Join(", ", names);
        }

        // ---- lines ----

        private Line Enqueue(string text)
        {
            var line = new Line { Text = text };
            lock (gate)
            {
                if (finished.IsSet)
                {
                    line.Dropped = true;
                    line.Handled.Set();
                    return line;
                }
                lines.Enqueue(line);
                unhandled.Add(line);
                Monitor.PulseAll(gate);
            }
            app?.AsyncInvoke(HandleNextLine);
            return line;
        }

        private void PostIfLinesLeft()
        {
            lock (gate)
            {
                if (lines.Count > 0)
                    app?.AsyncInvoke(HandleNextLine);
            }
        }

        /// <summary>Marks a line handled once the UI queue reaches this point (after the current work, or at the next prompt).</summary>
        private void MarkHandledWhenIdle(Line line)
        {
            app.AsyncInvoke(() =>
            {
                lock (gate) unhandled.Remove(line);
                line.Handled.Set();
            });
        }

        /// <summary>One posted per input line; does nothing while a line is handled or a prompt waits (the prompt takes the line).</summary>
        private void HandleNextLine()
        {
            if (!started.IsSet || busy || promptDepth > 0 || exiting)
                return;
            Line line;
            lock (gate)
            {
                if (lines.Count == 0)
                    return;
                line = lines.Dequeue();
            }
            busy = true;
            try
            {
                MarkHandledWhenIdle(line);
                if (line.Text == null)
                    Exit();
                else
                    RunLine(line.Text);
            }
            finally
            {
                busy = false;
                if (!exiting)
                    PostIfLinesLeft();
            }
        }

        /// <summary>
        /// A prompt's answer (GetBaseClass.ReadLine): the next input line, or null when input has ended or
        /// exit was asked for. On the UI thread the UI queue keeps running while the prompt waits.
        /// </summary>
        private string ReadPromptAnswer()
        {
            bool onUiThread = Environment.CurrentManagedThreadId == uiThreadId;
            if (onUiThread)
                promptDepth++;
            try
            {
                while (true)
                {
                    lock (gate)
                    {
                        if (lines.Count > 0)
                        {
                            var next = lines.Peek();
                            if (next.Text == null)
                                return null; // left for HandleNextLine, which exits
                            lines.Dequeue();
                            MarkHandledWhenIdle(next);
                            return next.Text;
                        }
                        if (finished.IsSet)
                            return null;
                        if (!onUiThread)
                        {
                            Monitor.Wait(gate);
                            continue;
                        }
                    }
                    HeadlessDesktop.RunPending();
                    lock (gate)
                    {
                        if (lines.Count == 0)
                            Monitor.Wait(gate, 10);
                    }
                }
            }
            finally
            {
                if (onUiThread)
                {
                    promptDepth--;
                    if (promptDepth == 0 && !busy)
                        PostIfLinesLeft();
                }
            }
        }

        private string Ask(string prompt)
        {
            RhinoApp.WriteLine(prompt + ":");
            return ReadPromptAnswer()?.Trim();
        }

        /// <summary>Every RhinoApp.RunScript text but _Grasshopper: run as a typed line, on the UI thread.</summary>
        private bool RunScript(string script)
        {
            if (Environment.CurrentManagedThreadId == uiThreadId)
                return RunLine(script);
            var running = app;
            return running != null && !HasExited && running.Invoke(() => RunLine(script));
        }

        /// <summary>Runs one command line; true when it did what it asked.</summary>
        private bool RunLine(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
                return true;
            int space = trimmed.IndexOfAny(new[] { ' ', '\t' });
            string word = space < 0 ? trimmed : trimmed.Substring(0, space);
            string rest = space < 0 ? string.Empty : trimmed.Substring(space + 1).Trim();
            var doc = RhinoDoc.ActiveDoc;

            switch (RhinoApp.CommandName(word).ToLowerInvariant())
            {
                case "exit":
                    Exit();
                    return true;
                case "help":
                    RhinoApp.WriteLine(string.Format(Help, CommandNames()));
                    return true;
                case "grasshopper":
                    return Report(RhinoApp.RunScript("_Grasshopper", false), "Grasshopper did not open.", "Grasshopper editor shown.");
                case "packagemanager":
                    RhinoApp.WriteLine("Package Manager opened (host stand-in: it lists no packages).");
                    return true;
                case "open":
                    return OpenDocument(rest);
                case "save":
                    return SaveDocument(doc, null, saveAs: false);
                case "saveas":
                    return SaveDocument(doc, rest, saveAs: true);
                case "point":
                    return AddPoint(doc, rest);
                case "selall":
                    RhinoApp.WriteLine($"{doc.Objects.SelectAll()} object(s) added to selection.");
                    return true;
                case "selnone":
                    RhinoApp.WriteLine($"{doc.Objects.UnselectAll()} object(s) deselected.");
                    return true;
                case "click":
                    return Report(HeadlessDesktop.Click(rest), $"Nothing to click: \"{rest}\".");
                case "rightclick":
                    return Report(HeadlessDesktop.Click(rest, Eto.Forms.MouseButtons.Alternate), $"Nothing to right-click: \"{rest}\".");
                case "type":
                    return Report(HeadlessDesktop.Type(rest), "No text box to type into.");
                case "key":
                    return Report(HeadlessDesktop.Key(rest), $"Cannot press \"{rest}\".");
                case "show":
                    return Report(HeadlessDesktop.Show(rest), rest.Length == 0 ? "No window is open." : $"No window \"{rest}\".");
                case "close":
                    return Report(HeadlessDesktop.Close(rest), rest.Length == 0 ? "No window closed." : $"No window \"{rest}\" closed.");
            }

            var command = Command.Find(word);
            if (command == null)
            {
                RhinoApp.WriteLine("Unknown command: " + trimmed);
                RhinoApp.WriteLine(string.Format(Help, CommandNames()));
                return false;
            }
            Result result;
            try
            {
                result = command.Run(doc);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Command {command.EnglishName} threw an exception: {ex}");
                return false;
            }
            if (result != Result.Success)
                RhinoApp.WriteLine($"{command.EnglishName}: {result}");
            return result == Result.Success;
        }

        private static bool Report(bool done, string failure, string success = null)
        {
            if (!done || success != null)
                RhinoApp.WriteLine(done ? success : failure);
            return done;
        }

        private bool OpenDocument(string path)
        {
            if (path.Length == 0)
                path = Ask("Name of the file to open");
            path = Unquote(path);
            if (string.IsNullOrEmpty(path))
            {
                RhinoApp.WriteLine("Open cancelled.");
                return false;
            }
            if (!File.Exists(path))
            {
                RhinoApp.WriteLine("File not found: " + Path.GetFullPath(path));
                return false;
            }
            var previous = RhinoDoc.ActiveDoc;
            try
            {
                var doc = RhinoDoc.Open(path);
                RhinoApp.WriteLine("Opened " + doc.Path);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is IOException || ex is UnauthorizedAccessException)
            {
                RhinoDoc.SetActiveDoc(previous);
                RhinoApp.WriteLine($"Unable to open {path}: {ex.Message}");
                return false;
            }
        }

        /// <summary>_Save saves to the document's file, asking for a name when it has none; _SaveAs always takes a name.</summary>
        private bool SaveDocument(RhinoDoc doc, string path, bool saveAs)
        {
            bool saved;
            if (!saveAs && doc.Path != null)
            {
                saved = doc.Save();
            }
            else
            {
                if (string.IsNullOrEmpty(path))
                    path = Ask("Save as: file name");
                path = Unquote(path);
                if (string.IsNullOrEmpty(path))
                {
                    RhinoApp.WriteLine("Save cancelled.");
                    return false;
                }
                if (!Path.HasExtension(path))
                    path += ".3dm";
                saved = doc.SaveAs(path);
            }
            RhinoApp.WriteLine(saved ? "Saved " + doc.Path : "Unable to save " + (path ?? doc.Path));
            return saved;
        }

        private bool AddPoint(RhinoDoc doc, string coordinates)
        {
            if (coordinates.Length == 0)
                coordinates = Ask("Location of point object (x,y,z)") ?? string.Empty;
            var parts = coordinates.Split(',', StringSplitOptions.TrimEntries);
            var values = new double[3];
            bool valid = parts.Length >= 2 && parts.Length <= 3;
            for (int i = 0; valid && i < parts.Length; i++)
                valid = double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
            if (!valid)
            {
                RhinoApp.WriteLine($"Not a point: \"{coordinates}\" (expected x,y,z).");
                return false;
            }
            var id = doc.Objects.Add(new Point(new Point3d(values[0], values[1], values[2])), null);
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture, "Added point {0},{1},{2} ({3}).", values[0], values[1], values[2], id));
            return true;
        }

        private static string Unquote(string text)
        {
            text = (text ?? string.Empty).Trim();
            return text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;
        }

        /// <summary>Exit: each loaded plug-in's shutdown hook, then the application quits.</summary>
        private void Exit()
        {
            if (exiting)
                return;
            exiting = true;
            exitRequested = true;
            foreach (var plugIn in PlugIn.All.Reverse())
            {
                try
                {
                    plugIn.Shutdown();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Error shutting down {plugIn.GetType().Assembly.GetName().Name}: {ex}");
                }
            }
            app.Quit();
        }

        private void RequireOtherThread()
        {
            if (Environment.CurrentManagedThreadId == uiThreadId)
                throw new InvalidOperationException("This waits for the UI thread; call it from another thread.");
        }
    }
}
