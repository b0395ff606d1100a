// Stand-in for RhinoCommon (the CAD host's API): the host application (version, command line, UI thread, scripts).
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly object ConsoleLock = new object();

        /// <summary>The host's major version.</summary>
        public static int ExeVersion => 8;

        public static Version Version { get; } = new Version(8, 0, 0, 0);

        /// <summary>
        /// Runs every script other than opening Grasshopper; set by the host program. Returns whether
        /// the script ran. Unset: such scripts do not run.
        /// </summary>
        internal static Func<string, bool> ScriptRunner { get; set; }

        /// <summary>True when the caller is not on the UI thread (there is a UI and this is another thread).</summary>
        public static bool InvokeRequired
        {
            get
            {
                var app = Eto.Forms.Application.Instance;
                return app != null && !app.IsUIThread;
            }
        }

        /// <summary>
        /// Runs <paramref name="method"/> on the UI thread and waits for it: inline when there is no UI
        /// or the caller is on the UI thread, else posted to the UI thread. Exceptions reach the caller.
        /// </summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));
            var app = Eto.Forms.Application.Instance;
            if (app == null || app.IsUIThread)
            {
                Call(method, args);
                return;
            }
            app.Invoke(() => Call(method, args));
        }

        private static void Call(Delegate method, object[] args)
        {
            try
            {
                method.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>Writes a line to the host's command line (standard output). Thread-safe; never throws.</summary>
        public static void WriteLine(string message)
        {
            try
            {
                lock (ConsoleLock)
                {
                    Console.Out.WriteLine(message);
                    Console.Out.Flush();
                }
            }
            catch (Exception)
            {
                // The command line is gone (closed or redirected to nowhere): the line is dropped.
            }
        }

        /// <summary>Brings the host's main window to the front. The stand-in host has no window, so nothing happens.</summary>
        public static void SetFocusToMainWindow(RhinoDoc doc)
        {
        }

        /// <summary>
        /// Runs a command-line script. <c>_Grasshopper</c> (with any of Rhino's <c>-</c>, <c>_</c>, <c>!</c>
        /// prefixes) opens the Grasshopper editor; any other script goes to <see cref="ScriptRunner"/>.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (string.IsNullOrWhiteSpace(script))
                return false;
            if (echo)
                WriteLine("Command: " + script.Trim());
            string command = CommandName(script);
            if (string.Equals(command, "Grasshopper", StringComparison.OrdinalIgnoreCase))
            {
                Grasshopper.Instances.ShowEditorFromHost();
                return true;
            }
            var runner = ScriptRunner;
            return runner != null && runner(script);
        }

        /// <summary>The command name in a command-line text: its first word, without Rhino's prefixes (<c>!</c>, <c>-</c>, <c>_</c>).</summary>
        internal static string CommandName(string text)
        {
            string trimmed = (text ?? string.Empty).Trim().TrimStart('!', '-', '_', ' ');
            int end = trimmed.IndexOfAny(new[] { ' ', '\t' });
            return end < 0 ? trimmed : trimmed.Substring(0, end);
        }
    }
}
