using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using CyreTra.Core;
using CyreTra.Core.Logging;
using System;

namespace CyreTra.Commands
{
    /// <summary>
    /// Main Melratia command that provides Launch/Quit options in the command line
    /// </summary>
    public class MelratiaCommand : Command
    {
        public MelratiaCommand()
        {
            Instance = this;
        }

        /// <summary>
        /// The only instance of the Melratia command
        /// </summary>
        public static MelratiaCommand Instance { get; private set; }

        /// <summary>
        /// The command name as it appears in the Rhino command list
        /// </summary>
        public override string EnglishName => "Melratia";

        /// <summary>
        /// Executes the Melratia command - shows options to launch or quit
        /// </summary>
        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            try
            {
                // Launch and Quit reuse the Execute bodies of those commands rather than starting
                // them through Rhino.
                var option = ShowMelratiaMenu();
                
                switch (option)
                {
                    case MelratiaMenuOption.Launch:
                        return HandleLaunch();
                        
                    case MelratiaMenuOption.Quit:
                        return HandleQuit();
                        
                    case MelratiaMenuOption.Cancel:
                        return Result.Cancel;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occurred: {ex.Message}");
                return Result.Failure;
            }
            
            // Reached only for a menu value the switch does not list.
            return Result.Success;
        }

        /// <summary>
        /// Shows the main Melratia menu with options
        /// </summary>
        private MelratiaMenuOption ShowMelratiaMenu()
        {
            // The option names are matched by EnglishName below, so a rename here must match the
            // case labels.
            var getOption = new GetOption();
            getOption.SetCommandPrompt("Select an option");
            getOption.AddOption("Launch", "Launch the Melratia agent");
            getOption.AddOption("Quit", "Close the Melratia agent");
            getOption.AddOption("Cancel", "Cancel operation");

            var result = getOption.Get();
            // Escape, Enter or any other non-option result counts as Cancel.
            if (result != GetResult.Option)
                return MelratiaMenuOption.Cancel;

            var option = getOption.Option();

            switch (option.EnglishName)
            {
                case "Launch":
                    return MelratiaMenuOption.Launch;
                case "Quit":
                    return MelratiaMenuOption.Quit;
                default:
                    return MelratiaMenuOption.Cancel;
            }
        }
        
        /// <summary>
        /// Handles the Launch option by executing LaunchMelratia command
        /// </summary>
        private Result HandleLaunch()
        {
            // Instance is null if Rhino has not constructed that command, and this is reported as
            // Failure.
            var launchCommand = LaunchMelratiaCommand.Instance;
            if (launchCommand != null)
            {
                // Launch returns before any connection is made, so Success here does not mean
                // connected.
                return launchCommand.Execute();
            }
            else
            {
                Logger.Error("LaunchMelratia command not available.");
                return Result.Failure;
            }
        }
        
        /// <summary>
        /// Handles the Quit option by executing QuitMelratia command
        /// </summary>
        private Result HandleQuit()
        {
            var quitCommand = QuitMelratiaCommand.Instance;
            if (quitCommand != null)
            {
                return quitCommand.Execute();
            }
            else
            {
                Logger.Error("QuitMelratia command not available.");
                return Result.Failure;
            }
        }

        /// <summary>
        /// Menu options for the Melratia command
        /// </summary>
        private enum MelratiaMenuOption
        {
            Launch,
            Quit,
            Cancel
        }
    }
}
