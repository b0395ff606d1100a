using System;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Logging;

namespace CyreTra.UI.Helpers
{
    /// <summary>
    /// Extension methods for Scrollable controls
    /// </summary>
    public static class ScrollableExtensions
    {
        /// <summary>
        /// Hides scrollbars permanently by ensuring content doesn't exceed viewport.
        /// This prevents scrollbars from appearing when they're not needed.
        /// </summary>
        public static void HideScrollbars(this Scrollable scrollable)
        {
            // Setting ExpandContentWidth prevents content from being wider than viewport
            scrollable.ExpandContentWidth = true;
            
            // Change the scrollbar visibility in the platform implementation
            if (scrollable.ControlObject != null)
            {
                // Reflection and dynamic calls fail at run time on platforms whose native control
                // lacks these members, so every failure is caught and logged.
                try
                {
                    // For Windows platforms, try to access ScrollViewer properties directly
                    dynamic dynControl = scrollable.ControlObject;
                    
                    // Either missing piece ends the method quietly, leaving only the
                    // ExpandContentWidth setting in force.
                    if (dynControl == null)
                        return;
                    
                    // Try to get the Child (ScrollViewer) if this is a container
                    dynamic scrollViewer = dynControl.Child;
                    
                    if (scrollViewer == null)
                        return;
                    
                    // This is now a ScrollViewer control - get the actual type
                    Type scrollViewerType = scrollViewer.GetType();
                    
                    // Both properties must exist before either is set, so the two bars never end
                    // up in different states.
                    var verticalProperty = scrollViewerType.GetProperty("VerticalScrollBarVisibility");
                    var horizontalProperty = scrollViewerType.GetProperty("HorizontalScrollBarVisibility");
                    
                    if (verticalProperty != null && horizontalProperty != null)
                    {
                        // Get the ScrollBarVisibility enum type
                        var visibilityType = verticalProperty.PropertyType;
                        
                        // Create the enum value with number 2
                        var hiddenValue = Enum.ToObject(visibilityType, 2);
                        
                        // Set both properties
                        verticalProperty.SetValue(scrollViewer, hiddenValue);
                        // The same enum value goes to both bars; its meaning depends on the native
                        // enum's numbering, not on Eto.
                        horizontalProperty.SetValue(scrollViewer, hiddenValue);
                    }
                }
                catch (Exception ex)
                {
                    // This is non-critical; the ExpandContentWidth approach should work
                    Core.Logging.Logger.Debug($"Error hiding scrollbars: {ex.Message}");
                }
            }
        }
    }
} 
