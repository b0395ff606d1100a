// Stand-in for RhinoCommon (the CAD host's API): a command the user runs by its English name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.PlugIns;

namespace Rhino.Commands
{
    public abstract class Command
    {
        private static readonly List<Command> Registered = new List<Command>();

        public Command() { }

        /// <summary>The name the user types to run the command.</summary>
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>The plug-in that registered the command.</summary>
        internal PlugIn PlugIn { get; set; }

        /// <summary>The styles given by the class's <see cref="CommandStyleAttribute"/>.</summary>
        internal Style Style => GetType().GetCustomAttribute<CommandStyleAttribute>()?.Styles ?? Style.None;

        /// <summary>Runs the command on <paramref name="doc"/>.</summary>
        internal Result Run(RhinoDoc doc, RunMode mode = RunMode.Interactive) => RunCommand(doc, mode);

        /// <summary>The commands of all loaded plug-ins.</summary>
        internal static IReadOnlyList<Command> All
        {
            get { lock (Registered) return Registered.ToArray(); }
        }

        /// <summary>
        /// The registered command with this English name (case-insensitive; Rhino's <c>_</c>, <c>-</c>
        /// and <c>!</c> prefixes ignored), or null.
        /// </summary>
        internal static Command Find(string name)
        {
            string bare = RhinoApp.CommandName(name);
            lock (Registered)
                return Registered.FirstOrDefault(c => string.Equals(c.EnglishName, bare, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Creates one instance of each concrete command class in <paramref name="assembly"/> and registers it.</summary>
        internal static IReadOnlyList<Command> CreateAll(Assembly assembly, PlugIn plugIn)
        {
            var created = assembly.GetTypes()
                .Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .Select(t => (Command)Activator.CreateInstance(t))
                .ToList();
            lock (Registered)
            {
                foreach (var command in created)
                {
                    if (Registered.Any(c => string.Equals(c.EnglishName, command.EnglishName, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException($"A command named '{command.EnglishName}' is already registered.");
                    command.PlugIn = plugIn;
                    Registered.Add(command);
                }
            }
            return created;
        }

        /// <summary>Removes the commands of <paramref name="plugIn"/>.</summary>
        internal static void RemoveAll(PlugIn plugIn)
        {
            lock (Registered) Registered.RemoveAll(c => c.PlugIn == plugIn);
        }
    }

    /// <summary>What running a command achieved.</summary>
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Failure = 3,
    }

    /// <summary>How a command is run: by the user, or from a script.</summary>
    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1,
    }

    [Flags]
    public enum Style
    {
        None = 0,
        /// <summary>Not listed among the commands the user can pick from.</summary>
        Hidden = 1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles)
        {
            Styles = styles;
        }

        internal Style Styles { get; }
    }
}
