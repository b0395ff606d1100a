using Rhino;
using Rhino.Commands;
using CyreTra.Core;
using CyreTra.Core.Logging;
using System;

namespace CyreTra.Commands
{
    /// <summary>
    /// Command to quit the Melratia agent and disconnect from the server
    /// </summary>
    [CommandStyle(Style.Hidden)]
    public class QuitMelratiaCommand : Command
    {
        public QuitMelratiaCommand()
        {
            // Instance stays null until Rhino constructs this command, and the Melratia menu checks
            // for that.
            Instance = this;
        }

        /// <summary>
        /// The only instance of the QuitMelratia command
        /// </summary>
        public static QuitMelratiaCommand Instance { get; private set; }

        /// <summary>
        /// The command name as it appears in the Rhino command list
        /// </summary>
        public override string EnglishName => "QuitMelratia";

        /// <summary>
        /// Executes the QuitMelratia command
        /// </summary>
        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            return Execute();
        }

        /// <summary>
        /// The body of QuitMelratia, so other commands can drive it without a RhinoDoc / RunMode.
        /// </summary>
        public Result Execute()
        {
            try
            {
                var connectionManager = MelratiaDependencyInjection.ConnectionManager;
                
                // With no active connection there is nothing to stop, and the command still
                // returns Success.
                if (connectionManager?.ActiveConnection != null)
                {
                    // Posted to the UI thread. Success is returned before the stop finishes, and
                    // stop errors are only logged.
                    Eto.Forms.Application.Instance.AsyncInvoke(async () =>
                    {
                        try
                        {
                            await connectionManager.StopConnectionAsync(false, true);
                            Logger.Info("Melratia agent closed");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Error stopping connection: {ex.Message}");
                        }
                    });
                }
                
                return Result.Success;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to quit Melratia: {ex.Message}");
                return Result.Failure;
            }
        }
    }
}
