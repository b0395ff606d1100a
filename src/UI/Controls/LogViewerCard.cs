/*
 * Shows a view model's log entries in a three-column grid, with a clear button and a running entry
 * count. The grid reads directly from the view model's LogEntries collection. A CollectionChanged
 * handler moves each change onto the UI thread, scrolls to the top when items are added, and
 * refreshes the count. The clear button only runs the view model's ClearLogCommand, so emptying
 * the grid depends on the collection raising its own change notification. BuildContent must run
 * before BindViewModel, because binding wires the button and writes the label that BuildContent
 * creates.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.ViewModels;

namespace CyreTra.UI.Controls
{
    /// <summary>
    /// A card that displays log entries in a grid
    /// </summary>
    public class LogViewerCard : GroupBox
    {
        /// <summary>
        /// Shared by the grid's DataStore and the change handler; it is set once and never replaced
        /// after construction.
        /// </summary>
        private readonly LogViewModel _viewModel;
        private GridView _logGrid;
        private Button _clearButton;
        private Label _countLabel;

        /// <summary>
        /// Initializes a new instance of the LogViewerCard class
        /// </summary>
        /// <param name="viewModel">The view model</param>
        public LogViewerCard(LogViewModel viewModel)
        {
            // The null check is needed because BuildContent dereferences LogEntries straight away.
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

            Text = "Activity Log";
            Padding = new Padding(10);

            // The order matters: BindViewModel uses _clearButton and _countLabel, which stay null
            // until BuildContent creates them.
            BuildContent();
            BindViewModel();
        }

        /// <summary>
        /// Builds the content for the card
        /// </summary>
        private void BuildContent()
        {
            // Clear button
            _clearButton = new Button { Text = "Clear", Width = 60 };

            // Build header
            var headerLayout = new TableLayout
            {
                Spacing = new Size(5, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(new Label { Text = "Activity Log", Font = SystemFonts.Bold() }, true),
                        new TableCell(_clearButton, false) { ScaleWidth = false }
                    )
                }
            };

            // Log grid
            _logGrid = new GridView
            {
                ShowHeader = true,
                AllowMultipleSelection = false,
                GridLines = GridLines.Horizontal,
                Columns =
                {
                    new GridColumn
                    {
                        // Each column binds one string property of LogEntry. The Message column
                        // expands to take the remaining width beside the two fixed 70-pixel
                        // columns.
                        HeaderText = "Time",
                        DataCell = new TextBoxCell { Binding = Binding.Property<LogEntry, string>(e => e.Timestamp) },
                        Width = 70
                    },
                    new GridColumn
                    {
                        HeaderText = "Level",
                        DataCell = new TextBoxCell { Binding = Binding.Property<LogEntry, string>(e => e.Level) },
                        Width = 70
                    },
                    new GridColumn
                    {
                        HeaderText = "Message",
                        DataCell = new TextBoxCell { Binding = Binding.Property<LogEntry, string>(e => e.Message) },
                        AutoSize = true,
                        Expand = true
                    }
                }
            };

            // Set data source
            _logGrid.DataStore = _viewModel.LogEntries;

            // Update when collection changes
            _viewModel.LogEntries.CollectionChanged += (sender, e) =>
            {
                // CollectionChanged may be raised off the UI thread. AsyncInvoke queues the work
                // on the UI thread instead of blocking the code that raised the event.
                Application.Instance.AsyncInvoke(() =>
                {
                    if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                    {
                        // Scroll to top when new item is added
                        if (_viewModel.LogEntries.Count > 0)
                        {
                            // Row 0 is targeted wherever the new item was inserted. The Count
                            // check skips the scroll when the collection was emptied before this
                            // queued work ran.
                            _logGrid.ScrollToRow(0);
                        }
                    }
                    
                    // This runs for every action, including Remove and Reset, so a clear also
                    // refreshes the label, for example to "Total entries: 0".
                    UpdateFooter();
                });
            };
            
            // Footer
            _countLabel = new Label { Font = new Font(SystemFont.Default, 9) };
            
            // Create scrollable container for the grid
            var scrollable = new Scrollable
            {
                Content = _logGrid,
                Border = BorderType.Line,
                Size = new Size(-1, 200)
            };

            // Main layout
            var layout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(
                        new TableCell { Control = headerLayout }
                    ) { ScaleHeight = false },
                    new TableRow(
                        new TableCell { Control = scrollable }
                    ),
                    new TableRow(
                        new TableCell { Control = _countLabel }
                    ) { ScaleHeight = false }
                }
            };

            // Set outer content to layout
            Content = layout;
        }

        /// <summary>
        /// Binds the view to the view model
        /// </summary>
        private void BindViewModel()
        {
            _clearButton.Click += (sender, e) => {
                // If the command is null or CanExecute returns false, the click does nothing.
                if (_viewModel.ClearLogCommand?.CanExecute(null) ?? false)
                {
                    _viewModel.ClearLogCommand.Execute(null);
                }
            };
            
            // This sets the initial count, because the collection handler only fires on later
            // changes.
            UpdateFooter();
            DataContext = _viewModel;
        }

        /// <summary>
        /// Updates the footer text
        /// </summary>
        private void UpdateFooter()
        {
            // The count is read when this runs, so a queued update shows the size at that moment
            // and not at the time of the event.
            _countLabel.Text = $"Total entries: {_viewModel.LogEntries.Count}";
        }
    }
} 
