/*
 * Runs the MelratiaAccount Rhino command, which opens the account dialog with the license manager
 * from the dependency container. Any exception from opening it is logged and returned as
 * Result.Failure.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using CyreTra.Core;
using CyreTra.Core.Logging;
using CyreTra.UI.Views;
using System;
using CyreTra.Core.Client;

namespace CyreTra.Commands
{
    /// <summary>
    /// Opens the Account window.
    /// </summary>
    public class MelratiaAccountCommand : Command
    {
        public MelratiaAccountCommand()
        {
            Instance = this;
        }

        public static MelratiaAccountCommand Instance { get; private set; }

        public override string EnglishName => "MelratiaAccount";

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            try
            {
                // Success is logged and returned only after the dialog call returns without
                // throwing.
                LicenseManagementView.ShowDialog(MelratiaDependencyInjection.LicenseManager);
                Logger.Info("Account view opened from MelratiaAccount command");
                return Result.Success;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error opening Account UI: {ex.Message}");
                return Result.Failure;
            }
        }
    }
}
