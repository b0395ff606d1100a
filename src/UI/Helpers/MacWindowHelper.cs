#region USING
using System;
using System.Linq;

using Eto.Drawing;
using Eto.Forms;
using System.Reflection;
using System.Linq.Expressions;
using CyreTra.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
#endregion

namespace CyreTra.UI.Helpers
{
    /// <summary>
    /// macOS-specific window customization using AppKit/NSWindow.
    /// Accesses the underlying NSWindow via Reflection to bypass
    /// Eto.Forms.Form's lack of direct NSWindow properties.
    /// </summary>
    public static class MacWindowHelper
    {
        /// <summary>
        /// Configures a form's NSWindow for full transparency.
        /// Called in OnShown (before ShowModalAsync) to ensure Handler is ready.
        /// </summary>
        public static void ConfigureTransparentNSWindow(Form form)
        {
            if (form == null) return;
            if (!Rhino.Runtime.HostUtils.RunningOnOSX) return;

            string formName = form.GetType().Name;

            try
            {
                // Only reads values and writes no log lines; it has no effect on the window.
                LogMacEnvironment(formName);

                // Returns null if the handler or its Control property is missing; the form is then
                // left as it is.
                object nsWindow = GetNSWindow(form, formName);
                if (nsWindow == null)
                {
                    return;
                }

                Type windowType = nsWindow.GetType();
                LogCurrentState(nsWindow, windowType, formName);

                // === Set IsOpaque = false ===
                bool isOpaqueSet = TrySetBoolProperty(nsWindow, windowType, "IsOpaque", false);

                // === Set HasShadow = false ===
                bool hasShadowSet = TrySetBoolProperty(nsWindow, windowType, "HasShadow", false);

                // === Set NSColor.Clear as BackgroundColor ===
                bool bgColorSet = TrySetClearBackgroundColor(nsWindow, windowType, formName);

                // Log results after changes
                LogCurrentState(nsWindow, windowType, formName, "AFTER");

                // The result is not reported or returned to the caller.
                bool allApplied = isOpaqueSet && hasShadowSet && bgColorSet;
            }
            catch (Exception ex)
            {
                // Silent fail — window transparency is a nice-to-have
            }
        }

        /// <summary>
        /// Logs macOS version and .NET environment info for diagnostics.
        /// </summary>
        private static void LogMacEnvironment(string formName)
        {
            try
            {
                var osVersion = Environment.OSVersion;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Logs current NSWindow state before or after changes.
        /// </summary>
        /// <param name="nsWindow">The native NSWindow object</param>
        /// <param name="windowType">The NSWindow type for reflection</param>
        /// <param name="formName">The name of the form for logging</param>
        /// <param name="label">Label for the log output (BEFORE/AFTER)</param>
        private static void LogCurrentState(object nsWindow, Type windowType, string formName, string label = "BEFORE")
        {
            try
            {
                object isOpaque = TryReadProperty(nsWindow, windowType, "IsOpaque");
                object hasShadow = TryReadProperty(nsWindow, windowType, "HasShadow");
                object bgColor = TryReadProperty(nsWindow, windowType, "BackgroundColor");
                object styleMask = TryReadProperty(nsWindow, windowType, "StyleMask");
                object level = TryReadProperty(nsWindow, windowType, "Level");
                object contentView = TryReadProperty(nsWindow, windowType, "ContentView");
                string contentViewType = contentView?.GetType()?.FullName ?? "null";
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Reads a property value via reflection, returns null if not available.
        /// </summary>
        /// <param name="target">The object to read from</param>
        /// <param name="type">The type containing the property</param>
        /// <param name="propName">The property name</param>
        /// <returns>The property value or null</returns>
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
        /// Gets the NSWindow handle from an Eto.Forms.Form via Reflection.
        ///
        /// Chain: form.Handler property -> handler's Control property -> NSWindow
        /// </summary>
        /// <param name="form">The Eto.Forms.Form instance</param>
        /// <param name="formName">The name of the form for logging</param>
        /// <returns>The native NSWindow object or null if not found</returns>
        private static object GetNSWindow(Form form, string formName)
        {
            // Step 1: Walk the type hierarchy to find the "Handler" property
            object handlerValue = null;
            Type currentType = form.GetType();
            // The hierarchy is walked with DeclaredOnly so a Handler declared on any base class,
            // public or not, is found; the loop stops at the first non-null value.
            while (currentType != null && handlerValue == null)
            {
                var handlerProperty = currentType.GetProperty("Handler",
                    BindingFlags.DeclaredOnly | BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                if (handlerProperty != null)
                {
                    // A property that exists but returns null does not stop the search; it goes on
                    // to the base types.
                    handlerValue = handlerProperty.GetValue(form);
                }
                currentType = currentType.BaseType;
            }

            if (handlerValue == null)
            {
                return null;
            }

            // Step 2: The handler's Control property holds the native NSWindow
            var controlProperty = handlerValue.GetType().GetProperty("Control",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

            if (controlProperty == null)
            {
                return null;
            }

            return controlProperty.GetValue(handlerValue);
        }

        /// <summary>
        /// Sets NSWindow's BackgroundColor to NSColor.Clear using Reflection
        /// to get the AppKit.NSColor.Clear singleton.
        /// </summary>
        private static bool TrySetClearBackgroundColor(object nsWindow, Type windowType, string formName)
        {
            try
            {
                // Get AppKit.NSColor type via assembly name (works in Rhino's .NET Core host)
                var nsColorType = Type.GetType("AppKit.NSColor, Microsoft.macOS")
                               ?? Type.GetType("AppKit.NSColor, Xamarin.Mac");

                if (nsColorType == null)
                {
                    return false;
                }

                // Clear is a static property, so it is read with a null target.
                var clearProp = nsColorType.GetProperty("Clear", BindingFlags.Public | BindingFlags.Static);
                var clearColor = clearProp?.GetValue(null);

                if (clearColor == null)
                {
                    return false;
                }

                var bgProp = windowType.GetProperty("BackgroundColor");
                if (bgProp == null)
                {
                    return false;
                }

                bgProp.SetValue(nsWindow, clearColor);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Debug($"[MacWindow] {formName}: BackgroundColor set failed — {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sets a boolean property on the NSWindow via reflection.
        /// </summary>
        /// <returns>True if property set successfully, false otherwise</returns>
        private static bool TrySetBoolProperty(object target, Type type, string propName, bool value)
        {
            try
            {
                var prop = type.GetProperty(propName);
                if (prop == null)
                {
                    return false;
                }

                prop.SetValue(target, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requests the form to become the key window on macOS.
        /// Call this in OnShown after ShowModalAsync has been dispatched to ensure
        /// the Eto/NSPanel HUD window properly receives focus and keyboard input.
        ///
        /// NOTE: Do NOT call this in OnLoadComplete — the native NSWindow is not
        /// fully initialized at that point, and calling MakeKeyWindow would fail
        /// (window not yet shown). Use Eto's Application.Instance.AsyncInvoke in OnShown
        /// instead, following the repo pattern established for focusing text boxes.
        /// </summary>
        public static void MakeKeyWindow(Form form)
        {
            if (form == null) return;
            if (!Rhino.Runtime.HostUtils.RunningOnOSX) return;

            string formName = form.GetType().Name;

            try
            {
                object nsWindow = GetNSWindow(form, formName);
                if (nsWindow == null)
                {
                    Logger.Debug($"[MacWindow] {formName}: MakeKeyWindow — NSWindow handle not found");
                    return;
                }

                var windowType = nsWindow.GetType();
                var makeKeyMethod = windowType.GetMethod("MakeKeyWindow");
                if (makeKeyMethod == null)
                {
                    Logger.Debug($"[MacWindow] {formName}: MakeKeyWindow — MakeKeyWindow method not found on NSWindow");
                    return;
                }

                makeKeyMethod.Invoke(nsWindow, null);
                Logger.Debug($"[MacWindow] {formName}: MakeKeyWindow — called successfully");
            }
            catch (Exception ex)
            {
                Logger.Debug($"[MacWindow] {formName}: MakeKeyWindow — EXCEPTION {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
