using System;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.ViewModels;

namespace CyreTra.UI.Controls
{
    /// <summary>
    /// Connection status card control that displays server status information
    /// </summary>
    public class ConnectionStatusCard : GroupBox
    {
        private readonly ConnectionStatusViewModel _viewModel;
        private Label _statusValueLabel;
        private Label _portValueLabel;
        private Label _clientsValueLabel;
        private Label _uptimeValueLabel;
        private Panel _statusIndicator;

        /// <summary>
        /// Initializes a new instance of the ConnectionStatusCard class
        /// </summary>
        /// <param name="viewModel">The view model containing connection status data</param>
        public ConnectionStatusCard(ConnectionStatusViewModel viewModel)
        {
            // The view model is needed both for bindings and for the colour handler, so a null one
            // is rejected at construction.
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            
            Text = "Connection Status";
            Padding = new Padding(10);
            
            // Labels must exist before bindings attach to them, so building comes before binding.
            BuildContent();
            BindViewModel();
        }

        /// <summary>
        /// Builds the content for the connection status card
        /// </summary>
        private void BuildContent()
        {
            // Status value
            _statusValueLabel = new Label { Font = SystemFonts.Bold() };
            _portValueLabel = new Label();
            _clientsValueLabel = new Label();
            _uptimeValueLabel = new Label();
            
            // Status indicator line
            _statusIndicator = new Panel
            {
                Height = 4,
                BackgroundColor = Colors.Red
            };

            // Layout
            var layout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(
                        new TableCell(CreateLabelRow("Status:", _statusValueLabel), true),
                        new TableCell(CreateLabelRow("Port:", _portValueLabel), true)
                    ),
                    new TableRow(
                        new TableCell(CreateLabelRow("Clients:", _clientsValueLabel), true),
                        new TableCell(CreateLabelRow("Uptime:", _uptimeValueLabel), true)
                    ),
                    new TableRow(
                        new TableCell(_statusIndicator, true) { ScaleWidth = true }
                    )
                }
            };
            
            Content = layout;
        }
        
        /// <summary>
        /// Creates a row with a label and value
        /// </summary>
        /// <param name="labelText">Text for the label</param>
        /// <param name="valueLabel">Label for the value</param>
        /// <returns>A panel containing the row</returns>
        private Panel CreateLabelRow(string labelText, Label valueLabel)
        {
            // The fixed 60-wide caption label lines up the value columns across rows.
            var layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Items =
                {
                    new Label { Text = labelText, Width = 60 },
                    valueLabel
                }
            };
            return layout;
        }

        /// <summary>
        /// Binds the card to the view model
        /// </summary>
        private void BindViewModel()
        {
            // These bindings read the DataContext, set only at the end of BindViewModel; until
            // then the labels stay empty.
            _statusValueLabel.TextBinding.BindDataContext<ConnectionStatusViewModel>(
                vm => vm.StatusText, DualBindingMode.OneWay);
            
            _portValueLabel.TextBinding.BindDataContext<ConnectionStatusViewModel>(
                vm => vm.CurrentPort, DualBindingMode.OneWay);
            
            _clientsValueLabel.TextBinding.BindDataContext<ConnectionStatusViewModel>(
                vm => vm.ClientCount.ToString(), DualBindingMode.OneWay);
            
            _uptimeValueLabel.TextBinding.BindDataContext<ConnectionStatusViewModel>(
                vm => vm.Uptime, DualBindingMode.OneWay);
            
            // Update status color whenever it changes
            _viewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(ConnectionStatusViewModel.StatusColor))
                {
                    // PropertyChanged may fire on a non-UI thread, so the colour update is posted
                    // to the UI thread.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        // The colour is read when the posted action runs, so it reflects the
                        // latest value, not the one at notification time.
                        UpdateStatusColor(_viewModel.StatusColor);
                    });
                }
            };
            
            // Set initial color
            UpdateStatusColor(_viewModel.StatusColor);
            
            // Add data context
            DataContext = _viewModel;
        }
        
        /// <summary>
        /// Updates the status color indicator
        /// </summary>
        /// <param name="colorName">Name of the color to use</param>
        private void UpdateStatusColor(string colorName)
        {
            // The view model supplies colour names as strings; any unlisted name, including null,
            // shows black.
            var color = colorName switch
            {
                "Green" => Colors.Green,
                "Orange" => Colors.Orange,
                "Red" => Colors.Red,
                "Blue" => Colors.Blue,
                "Gray" => Colors.Gray,
                _ => Colors.Black
            };
            
            _statusValueLabel.TextColor = color;
            // The label text and the indicator line always share one colour.
            _statusIndicator.BackgroundColor = color;
        }
    }
} 
