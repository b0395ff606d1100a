using System;
using System.Reflection;
using Eto.Forms;
using Rhino.Runtime;
using CyreTra.Core.Logging;

namespace CyreTra.UI.Helpers
{
    /// <summary>
    /// Utility helpers for configuring TextBox / TextArea on macOS to avoid
    /// the blue focus-ring rendering that appears when ControlBackgroundColor
    /// is transparent. Uses reflection to access NSTextView / NSTextField
    /// properties without hard-depending on Rhino's AppKit assembly.
    /// </summary>
    public static class MacTextBoxHelper
    {
        /// <summary>
        /// Configures an Eto.Forms.TextBox to suppress the macOS focus ring.
        ///
        /// Applies two strategies:
        /// 1. Sets FocusRingType = None (value 1) directly on the NSTextField,
        ///    which is the documented way to control focus ring rendering
        /// 2. Disables Bordered and Bezeled so no native border is drawn either
        ///
        /// Call this in your form's OnPreLoad override AFTER the window is
        /// created, using Application.Instance.AsyncInvoke if necessary to ensure the
        /// native handler is fully initialized.
        ///
        /// Example usage in OnPreLoad:
        ///   Application.Instance.AsyncInvoke(() => {
        ///       MacTextBoxHelper.ConfigureForMac(_promptTextBox);
        ///   });
        /// </summary>
        /// <param name="textBox">The Eto.Forms.TextBox to configure</param>
        public static void ConfigureForMac(TextBox textBox)
        {
            if (textBox == null) return;
            // Does nothing off macOS, so it is safe to call on every platform.
            if (!HostUtils.RunningOnOSX) return;

            try
            {
                var handler = textBox.Handler;
                if (handler == null)
                {
                    Logger.Debug("[MacTextBox] Handler is null — skipping");
                    return;
                }

                // Retrieve the internal NSTextField via reflection
                var handlerType = handler.GetType();
                // Reflection keeps the code free of a compile-time AppKit reference; the native
                // control is whatever the handler's public Control property returns.
                var controlProperty = handlerType.GetProperty("Control");

                object nsTextField = null;
                if (controlProperty != null)
                {
                    nsTextField = controlProperty.GetValue(handler);
                }

                if (nsTextField == null)
                {
                    Logger.Debug("[MacTextBox] Native control is null — skipping");
                    return;
                }

                var nsType = nsTextField.GetType();
                Logger.Debug($"[MacTextBox] Native type = {nsType.FullName}");

                // Log current state before changes
                object beforeFocus = TryReadProperty(nsTextField, nsType, "FocusRingType");
                object beforeBordered = TryReadProperty(nsTextField, nsType, "Bordered");
                object beforeBezeled = TryReadProperty(nsTextField, nsType, "Bezeled");
                Logger.Debug($"[MacTextBox] BEFORE — FocusRingType={beforeFocus ?? "N/A"}, " +
                             $"Bordered={beforeBordered ?? "N/A"}, Bezeled={beforeBezeled ?? "N/A"}");

                // 1. Set FocusRingType = None (value 1) directly on NSTextField
                //    This is the authoritative way to suppress the macOS focus ring
                //    https://developer.apple.com/documentation/appkit/nsview/focusringtype
                var focusProp = nsType.GetProperty("FocusRingType");
                if (focusProp != null)
                {
                    // Enum.ToObject builds a value of the property's own enum type; SetValue would
                    // reject a plain int. The value 1 is used as None here.
                    focusProp.SetValue(nsTextField, Enum.ToObject(focusProp.PropertyType, 1));
                }

                // 2. Disable Bordered and Bezeled as additional safeguards
                var borderedProp = nsType.GetProperty("Bordered");
                if (borderedProp != null)
                {
                    // Removing Bordered and Bezeled removes the native border, so any visible
                    // frame has to be drawn by the Eto layout.
                    borderedProp.SetValue(nsTextField, false);
                }

                var bezeledProp = nsType.GetProperty("Bezeled");
                if (bezeledProp != null)
                {
                    bezeledProp.SetValue(nsTextField, false);
                }

                // Log state after changes
                object afterFocus = TryReadProperty(nsTextField, nsType, "FocusRingType");
                object afterBordered = TryReadProperty(nsTextField, nsType, "Bordered");
                object afterBezeled = TryReadProperty(nsTextField, nsType, "Bezeled");
                Logger.Debug($"[MacTextBox] AFTER — FocusRingType={afterFocus ?? "N/A"}, " +
                             $"Bordered={afterBordered ?? "N/A"}, Bezeled={afterBezeled ?? "N/A"}");
            }
            catch (Exception ex)
            {
                Logger.Debug($"[MacTextBox] EXCEPTION — {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Hides the native border of a TextBox on macOS by setting the
        /// ShowBorder property via reflection (if available).
        /// Falls back gracefully if the property doesn't exist.
        /// </summary>
        /// <param name="textBox">The Eto.Forms.TextBox to modify</param>
        public static void TryHideBorder(TextBox textBox)
        {
            if (textBox == null) return;

            try
            {
                // Eto.Forms.TextBox may have a ShowBorder property
                var type = textBox.GetType();
                var showBorderProp = type.GetProperty("ShowBorder");
                if (showBorderProp != null)
                {
                    // The property is looked up on the runtime type; if it is missing, nothing
                    // happens.
                    showBorderProp.SetValue(textBox, false);
                }
            }
            catch
            {
                // Silent fail — not all platforms support this property
            }
        }

        /// <summary>
        /// Configures an Eto.Forms.TextArea to suppress the macOS focus ring
        /// and remove the visible system border around the NSScrollView.
        ///
        /// TextArea on macOS is backed by two native controls:
        /// 1. NSScrollView — wraps the NSTextView and draws the border
        /// 2. NSTextView — actual text editing area with its own focus ring
        ///
        /// This method ensures ALL native TextArea subviews get FocusRingType = None,
        /// fixing the blue focus-ring overlay that appears when ControlBackgroundColor is transparent.
        ///
        /// Call this in your form's window initialization AFTER the native handler is ready:
        ///   // In OnPreLoad or Shown event:
        ///   MacTextBoxHelper.ConfigureTextAreaForMac(_promptTextArea);
        /// </summary>
        /// <param name="textArea">The Eto.Forms.TextArea to configure</param>
        public static void ConfigureTextAreaForMac(TextArea textArea)
        {
            if (textArea == null) return;
            // On other platforms this returns before anything is logged.
            if (!HostUtils.RunningOnOSX) return;

            string controlName = textArea.GetType().Name;

            try
            {
                // Retrieve the TextAreaHandler via reflection
                var handler = textArea.Handler;
                if (handler == null)
                {
                    Logger.Debug($"[MacTextArea] {controlName}: Handler is null — skipping");
                    return;
                }

                var handlerType = handler.GetType();
                Logger.Debug($"[MacTextArea] {controlName}: Handler type = {handlerType.FullName}");

                // 1. Get the NSScrollView (container holding the NSTextView)
                object nsScrollView = null;
                var controlProperty = handlerType.GetProperty("Control");
                if (controlProperty != null)
                {
                    nsScrollView = controlProperty.GetValue(handler);
                }
                Logger.Debug($"[MacTextArea] {controlName}: NSScrollView type = {nsScrollView?.GetType()?.FullName ?? "null"}");

                // 2. Configure NSScrollView to remove the outer border
                if (nsScrollView != null)
                {
                    // The scroll view is set up first; if it is missing, the text view may still
                    // be reached through the TextView property.
                    ConfigureNSScrollView(nsScrollView, controlName);
                }
                else
                {
                    Logger.Debug($"[MacTextArea] {controlName}: NSScrollView not found — border removal skipped");
                }

                // 3. Get the actual NSTextView for DrawsBackground and additional FocusRingType configuration
                // First try the TextView property (returns NSTextView during window init, null after Shown)
                object nsTextView = null;
                var textViewProp = handlerType.GetProperty("TextView");
                if (textViewProp != null)
                {
                    // The text view is taken from the handler first, and from the scroll view's
                    // DocumentView only when this gives null.
                    nsTextView = textViewProp.GetValue(handler);
                }

                // If null (e.g., after Eto's handler.Shown() which sets TextView=null),
                // find the document view inside the scroll view hierarchy directly
                if (nsTextView == null && nsScrollView != null)
                {
                    var scrollType = nsScrollView.GetType();
                    var docViewProp = scrollType.GetProperty("DocumentView");
                    if (docViewProp != null)
                    {
                        var docView = docViewProp.GetValue(nsScrollView);
                        if (docView != null)
                        {
                            // The document view is set up here and then again by
                            // ConfigureNSTextView below; setting the focus ring twice does no
                            // harm.
                            nsTextView = docView;

                            // Apply FocusRingType and UnregisterDraggedTypes directly on the document view
                            var docViewType = docView.GetType();
                            var focusProp = docViewType.GetProperty("FocusRingType");
                            if (focusProp != null)
                            {
                                focusProp.SetValue(docView, Enum.ToObject(focusProp.PropertyType, 1));
                            }

                            // Unregister drag types matching Eto's own TextArea.Shown behavior
                            // This prevents NSDraggingDestination errors on macOS redraws
                            var unregisterMethod = docViewType.GetMethod("UnregisterDraggedTypes");
                            // Takes no arguments, so null is passed; if the method is missing, the
                            // call is skipped.
                            unregisterMethod?.Invoke(docView, null);
                        }
                    }
                }

                if (nsTextView != null)
                {
                    Logger.Debug($"[MacTextArea] {controlName}: NSTextView type = {nsTextView.GetType().FullName}");
                    ConfigureNSTextView(nsTextView, controlName);
                }
                else
                {
                    Logger.Debug($"[MacTextArea] {controlName}: NSTextView not found — DrawsBackground fix skipped");
                }

                Logger.Debug($"[MacTextArea] {controlName}: Configuration complete");
            }
            catch (Exception ex)
            {
                Logger.Debug($"[MacTextArea] {controlName}: EXCEPTION — {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes the visible system bezel (border and focus ring) from an NSScrollView.
        /// - BorderType = None (NSBorderType.None = 0)
        /// - FocusRingType = None (prevents focus ring from appearing)
        /// - DrawsBackground = false (lets Eto background show through)
        /// </summary>
        private static void ConfigureNSScrollView(object scrollView, string controlName = "")
        {
            Type type = scrollView.GetType();

            // Log BEFORE state
            object beforeBorder = TryReadProperty(scrollView, type, "BorderType");
            object beforeFocus = TryReadProperty(scrollView, type, "FocusRingType");
            object beforeDraws = TryReadProperty(scrollView, type, "DrawsBackground");
            Logger.Debug($"[MacTextArea] {controlName}: NSScrollView BEFORE — " +
                         $"BorderType={beforeBorder ?? "N/A"}, FocusRingType={beforeFocus ?? "N/A"}, DrawsBackground={beforeDraws ?? "N/A"}");

            // BorderType = NSBorderType.None (0)
            TrySetEnumProperty(scrollView, type, "BorderType", 0);

            // FocusRingType = None (1) — prevents the macOS focus ring halo
            TrySetEnumProperty(scrollView, type, "FocusRingType", 1);

            // DrawsBackground = false — ensures Eto's MetalColor background shows through
            TrySetBoolProperty(scrollView, type, "DrawsBackground", false);

            // Log AFTER state
            object afterBorder = TryReadProperty(scrollView, type, "BorderType");
            object afterFocus = TryReadProperty(scrollView, type, "FocusRingType");
            object afterDraws = TryReadProperty(scrollView, type, "DrawsBackground");
            Logger.Debug($"[MacTextArea] {controlName}: NSScrollView AFTER — " +
                         $"BorderType={afterBorder ?? "N/A"}, FocusRingType={afterFocus ?? "N/A"}, DrawsBackground={afterDraws ?? "N/A"}");
        }

        /// <summary>
        /// Ensures the inner NSTextView (actual editing area) has:
        /// - FocusRingType = None (belt-and-suspenders with NSScrollView config)
        /// - DrawsBackground = false (fixes white patch when using MetalColor background)
        /// </summary>
        private static void ConfigureNSTextView(object textView, string controlName = "")
        {
            Type type = textView.GetType();

            // Log BEFORE state
            object beforeFocus = TryReadProperty(textView, type, "FocusRingType");
            object beforeDraws = TryReadProperty(textView, type, "DrawsBackground");
            Logger.Debug($"[MacTextArea] {controlName}: NSTextView BEFORE — " +
                         $"FocusRingType={beforeFocus ?? "N/A"}, DrawsBackground={beforeDraws ?? "N/A"}");

            // FocusRingType = None (1)
            TrySetEnumProperty(textView, type, "FocusRingType", 1);

            // DrawsBackground = false — lets Eto's ControlBackgroundColor (MetalColor) show through
            TrySetBoolProperty(textView, type, "DrawsBackground", false);

            // Log AFTER state
            object afterFocus = TryReadProperty(textView, type, "FocusRingType");
            object afterDraws = TryReadProperty(textView, type, "DrawsBackground");
            Logger.Debug($"[MacTextArea] {controlName}: NSTextView AFTER — " +
                         $"FocusRingType={afterFocus ?? "N/A"}, DrawsBackground={afterDraws ?? "N/A"}");
        }

        /// <summary>
        /// Reads a property value via reflection, returns null if not available.
        /// </summary>
        private static object TryReadProperty(object target, Type type, string propName)
        {
            try
            {
                var prop = type.GetProperty(propName);
                return prop?.GetValue(target);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets an enum property via reflection using Enum.ToObject to match the
        /// actual property type (avoids cast exceptions with known enums).
        /// </summary>
        private static void TrySetEnumProperty(object target, Type type, string propName, int value)
        {
            try
            {
                var prop = type.GetProperty(propName);
                if (prop == null) return;
                // A value with no matching member still converts, and an int-typed property makes
                // Enum.ToObject throw, which is swallowed here.
                prop.SetValue(target, Enum.ToObject(prop.PropertyType, value));
            }
            catch
            {
                // Silent fail — not all macOS versions expose these properties
            }
        }

        /// <summary>
        /// Sets a boolean property via reflection.
        /// </summary>
        private static void TrySetBoolProperty(object target, Type type, string propName, bool value)
        {
            try
            {
                var prop = type.GetProperty(propName);
                prop?.SetValue(target, value);
            }
            catch
            {
                // Silent fail
            }
        }

        /// <summary>
        /// Disables select-all-on-focus behavior on macOS for a TextBox by
        /// capturing the cursor position on LostFocus and restoring it on GotFocus.
        ///
        /// On macOS, Eto.Forms' TextBox handler auto-selects all text when
        /// receiving focus, which shows a blue selection highlight.
        /// This helper captures the cursor position just before focus is lost
        /// and restores it just after focus is regained, effectively overriding
        /// the default "select all" behavior without interfering with platform defaults.
        /// </summary>
        /// <param name="textBox">The Eto.Forms.TextBox to configure</param>
        public static void DisableSelectAllOnFocus(TextBox textBox)
        {
            if (textBox == null) return;
            if (!HostUtils.RunningOnOSX) return;

            // Store cursor position before losing focus, restore it after gaining focus
            Eto.Forms.Range<int> lastSelection = new Eto.Forms.Range<int>(0, -1);

            textBox.LostFocus += (sender, e) =>
            {
                // Saved on every focus loss, so focus comes back to the last caret or selection,
                // not to the one at setup.
                lastSelection = textBox.Selection;
            };

            textBox.GotFocus += (sender, e) =>
            {
                // Use AsyncInvoke to execute AFTER the platform handler has finished
                // its select-all behavior. A regular Invoke would execute BEFORE the
                // handler, which would just get overwritten by select-all.
                Application.Instance.AsyncInvoke(() =>
                {
                    try
                    {
                        // If the text got shorter while focus was away, the old range can be out
                        // of bounds; that error is swallowed.
                        textBox.Selection = lastSelection;
                    }
                    catch
                    {
                        // Selection restoration failed — ignore silently
                    }
                });
            };
        }
    }
}
