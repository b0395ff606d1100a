/*
 * Holds the UI's design tokens as static members: colors, base font sizes, spacing and size
 * integers, link strings, and embedded resource names for SVG images and animation JSON. On first
 * use of a non-const member, the static constructor loads six font weights from TTF files embedded
 * in this assembly, falling back to the system default family for any that are missing.
 * ScaleFactor picks a platform multiplier and caches it. ScaleSize, ScaleDimension and the GetFont
 * helpers apply it, and the helpers then reuse Font objects from a lock-guarded cache per weight.
 * LoadAnimationJson reads an embedded resource as text.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

using CyreTra.Core.Logging;

namespace CyreTra.UI.Styles
{
    /// <summary>
    /// Central design tokens (colors, fonts) for the Eto UI.
    /// Font sizes: base values multiplied by ScaleFactor (0.8 on Windows, 1.0 on macOS and Linux).
    /// Target platforms: Windows, macOS, Linux.
    /// </summary>
    public static class MelratiaTheme
    {
        // ─── Accent palette ─────────────────────────────────────────────────
        public static readonly Color MelratiaGreenColor = Color.Parse("#E9FF6C");
        public static readonly Color MelratiaGreenDarkColor = Color.Parse("#DAE964");
        public static readonly Color MelratiaGreenDimColor = Color.Parse("#F0FF9B");
        public static readonly Color MelratiaGreenLightColor = Color.Parse("#F7FFD8");

        // ─── Backgrounds & neutrals ─────────────────────────────────────────
        public static readonly Color MelratiaBackgroundColor = Color.Parse("#FCFCFA");
        public static readonly Color MelratiaDarkBackgroundColor = Color.Parse("#F7F7F2");
        public static readonly Color MelratiaAccentAreaColor = Color.Parse("#ECECE3");
        public static readonly Color MelratiaAccentLinesColor = Color.Parse("#DADACB");
        public static readonly Color MelratiaAccentTextColor = Color.Parse("#C6C6AD");
        public static readonly Color MelratiaSelectionColor = Color.Parse("#CCC5B9");

        // ─── Utility / state colors ─────────────────────────────────────────
        public static readonly Color MelratiaTooltipPopupColor = Color.Parse("#313131");
        public static readonly Color MelratiaLinkedColor = Color.Parse("#16DB94");
        public static readonly Color MelratiaLinkMissingColor = Color.Parse("#FF5C3B");
        public static readonly Color MelratiaErrorColor = Color.Parse("#FB431D");
        public static readonly Color MelratiaBlackColor = Color.Parse("#000000");

        // ─── Font colors ────────────────────────────────────────────────────
        public static readonly Color MelratiaFontDarkColor = Color.Parse("#1E1E1E");
        public static readonly Color MelratiaFontMediumBoldColor = Color.Parse("#5B5B5B");
        public static readonly Color MelratiaFontMediumColor = Color.Parse("#6F6F6F");
        public static readonly Color MelratiaFontLightColor = Color.Parse("#CACACA");

        // ─── Menu colors ────────────────────────────────────────────────────
        public static readonly Color MelratiaMenuGreyColor = Color.Parse("#E8E8E8");
        public static readonly Color MelratiaMenuLightColor = Color.Parse("#F4F4F4");
        public static readonly Color MelratiaWhiteColor = Color.Parse("#FFFFFF");

        // ─── Font caches (thread-safe) ──────────────────────────────────────
        private static readonly object FontCacheLock = new();
        /// <summary>
        /// One cache per weight, keyed by the final point size after any scaling, so a request for
        /// 14 with scaling on a 0.8 factor is stored under 11.2. All six are read and written only
        /// inside GetCachedFont under FontCacheLock. No entry is ever removed, so each distinct
        /// size adds one Font for the life of the process.
        /// </summary>
        private static readonly Dictionary<float, Font> RegularFontCache = new();
        private static readonly Dictionary<float, Font> MediumFontCache = new();
        private static readonly Dictionary<float, Font> LightFontCache = new();
        private static readonly Dictionary<float, Font> SemiBoldFontCache = new();
        private static readonly Dictionary<float, Font> BoldFontCache = new();
        private static readonly Dictionary<float, Font> ExtraBoldFontCache = new();

        /// <summary>
        /// Base (unscaled) typefaces loaded from embedded Roboto TTFs.
        /// When null, fallback to SystemFonts.
        /// </summary>
        private static FontTypeface? RegularTypeface;
        /// <summary>
        /// Each of these stays null when its resource stream is missing, and GetCachedFont then
        /// builds fonts from FallbackFamilyName instead. They are assigned in the order regular,
        /// medium, light, semi-bold, bold, extra-bold, and any one set before an exception in
        /// LoadRobotoFonts keeps its value.
        /// </summary>
        private static FontTypeface? MediumTypeface;
        private static FontTypeface? LightTypeface;
        private static FontTypeface? SemiBoldTypeface;
        private static FontTypeface? BoldTypeface;
        private static FontTypeface? ExtraBoldTypeface;

        /// <summary>
        /// Cached platform default font family name for fallbacks (when Roboto missing).
        /// </summary>
        private static string FallbackFamilyName = null!;

        // ─── Font sizes ─────────────────────────────────────────────────────
        // These are BASE sizes — apply ScaleFactor for platform-appropriate sizing.
        public const float MelratiaDisplayXL = 72f;
        /// <summary>
        /// Being const, these values are compiled into the code that reads them, so using one does
        /// not run the static constructor or load any fonts. They are used as is unless passed
        /// through ScaleSize or a GetFont helper; MelratiaTextMPlus and MelratiaTextM both hold 24.
        /// </summary>
        public const float MelratiaDisplayL = 48f;
        public const float MelratiaTextL = 32f;
        public const float MelratiaTextMPlus = 24f;
        public const float MelratiaTextM = 24f;
        public const float MelratiaTextS = 18f;
        public const float MelratiaLabelM = 16f;
        public const float MelratiaLabelS = 14f;
        public const float MelratiaButtonM = 14f;
        public const float MelratiaLabelXS = 12f;
        public const float MelratiaLabelXXS = 10f;
        public const float MelratiaLabelXXXS = 8f;

        // ─── Links ──────────────────────────────────────────────────────────
        public const string WebsiteUrl = "https://www.product.example/";
        public const string SupportUrl = "https://www.product.example/support";
        public const string DocumentationUrl = "https://www.product.example/docs";
        public const string UpgradePlanUrl = "https://www.product.example/pricing";
        public const string RenewLicenseUrl = "https://www.product.example/renew";
        public const string EulaUrl = "https://www.product.example/legal-terms/end-user-license-agreement";
        public const string BetaProgramAgreementUrl = "https://www.product.example/legal-terms/beta-program-agreement";
        public const string SupportEmail = "support@product.example";

        // ─── Typography ─────────────────────────────────────────────────────
        /// <summary>Default fonts at the base label size, loaded from embedded Roboto resources.</summary>
        public static Font MelratiaFontRegular { get; private set; } = null!;
        /// <summary>
        /// All six are built at MelratiaLabelXXS, which is 10, with no scale factor applied. Unlike
        /// the GetFont helpers, they do not follow ScaleFactor.
        /// </summary>
        public static Font MelratiaFontMedium { get; private set; } = null!;
        /// <summary>
        /// These setters are private and only LoadRobotoFonts assigns them, from the static
        /// constructor, so once type initialization finishes each of the six is set, either from an
        /// embedded typeface or from the fallback family.
        /// </summary>
        public static Font MelratiaFontLight { get; private set; } = null!;
        public static Font MelratiaFontSemiBold { get; private set; } = null!;
        public static Font MelratiaFontBold { get; private set; } = null!;
        public static Font MelratiaFontExtraBold { get; private set; } = null!;

        // ─── Platform Scaling ──────────────────────────────────────────────
        /// <summary>
        /// Cached scale factor — computed once per plugin session.
        /// </summary>
        private static float? _cachedScaleFactor = null;

        /// <summary>
        /// Session-level override for the platform scale factor.
        /// Takes effect only before the factor is first computed, or after
        /// <see cref="ResetScaleFactorCache"/>. Not persisted.
        /// </summary>
        public static float? ScaleFactorOverride { get; set; }

        /// <summary>
        /// Gets the platform-appropriate scale factor for font sizes and dimensions:
        /// the override when set, otherwise 0.8 on Windows and 1.0 on macOS and Linux.
        /// Computed once and cached.
        /// </summary>
        public static float ScaleFactor
        {
            // Resolution order is the cached value, then ScaleFactorOverride, then the platform
            // check. Whatever is chosen is written to the cache, so the first read fixes the
            // factor until ResetScaleFactorCache clears it.
            get
            {
                // Example: if the first read returns 0.8 on Windows and ScaleFactorOverride is
                // then set to 1.0, reads keep returning 0.8 until the cache is reset.
                if (_cachedScaleFactor.HasValue)
                    return _cachedScaleFactor.Value;

                // The override is taken without a range check: an override of 0 makes ScaleSize
                // and ScaleDimension return 0 for every input, and a negative override gives
                // negative sizes.
                if (ScaleFactorOverride.HasValue)
                {
                    _cachedScaleFactor = ScaleFactorOverride.Value;
                    return _cachedScaleFactor.Value;
                }

                // Starting value, kept for Linux and for any platform that matches none of the
                // branches below.
                float factor = 1.0f;
                // The macOS branch sets the same 1.0 as the starting value.
                if (Eto.EtoEnvironment.Platform.IsMac)
                {
                    factor = 1.0f;
                }
                else if (Eto.EtoEnvironment.Platform.IsWindows)
                {
                    try
                    {
                        // When PrimaryScreen is null the factor stays 1.0; 0.8 is chosen only
                        // after a screen is found and its LogicalPixelSize can be read.
                        var screen = Screen.PrimaryScreen;
                        if (screen != null)
                        {
                            // The value read is discarded; only whether the read throws decides
                            // between 0.8 here and 1.0 in the catch.
                            _ = screen.LogicalPixelSize;
                            factor = 0.8f;
                        }
                    }
                    catch
                    {
                        // Any exception while querying the screen yields 1.0, and that result is
                        // cached like any other, so the query is not repeated until
                        // ResetScaleFactorCache.
                        factor = 1.0f;
                    }
                }
                else if (Eto.EtoEnvironment.Platform.IsLinux)
                {
                    factor = 1.0f; // Linux default
                }

                _cachedScaleFactor = factor;
                return factor;
            }
        }

        /// <summary>
        /// Resets the cached scale factor. Call after DPI/resolution/scale changes.
        /// </summary>
        public static void ResetScaleFactorCache()
        {
            // The next ScaleFactor read re-evaluates the override and the platform. Fonts already
            // cached by the GetFont helpers stay under their old scaled sizes. The six static
            // fonts are not rebuilt, since they never use the factor.
            _cachedScaleFactor = null;
        }

        /// <summary>
        /// Scales a font size by the platform scale factor.
        /// </summary>
        public static float ScaleSize(float baseSize) => baseSize * ScaleFactor;

        /// <summary>
        /// Scales spacing/dimension values by the platform scale factor.
        /// </summary>
        public static int ScaleDimension(int baseDimension) =>
            (int)Math.Round(baseDimension * ScaleFactor);

        /// <summary>
        /// Scales spacing/dimension values by the platform scale factor (float overload).
        /// </summary>
        public static float ScaleDimension(float baseDimension) => baseDimension * ScaleFactor;

        // ─── Spacing & Border Tokens ────────────────────────────────────────
        public const int SpacingXXS = 4;
        /// <summary>
        /// When these integers go through ScaleDimension(int), they are multiplied by ScaleFactor
        /// and rounded with Math.Round. On a 0.8 factor, SpacingS 9 gives 7.2, returned as 7, and
        /// SpacingXS 6 gives 4.8, returned as 5.
        /// </summary>
        public const int SpacingXS = 6;
        public const int SpacingS = 9;
        public const int SpacingM = 12;
        public const int SpacingL = 16;
        public const int SpacingXL = 24;
        public const int SpacingXXL = 32;
        public const int SpacingHuge = 40;
        public const int BorderRadiusS = 4;
        public const int BorderRadiusM = 6;
        public const int BorderRadiusL = 8;
        public const int BorderRadiusCircle = 9999;

        // ─── Input & Container Tokens ───────────────────────────────────────
        public const int InputMinHeight = 40;
        public const int CardPadding = 24;
        public const int IconBadgeSize = 64;
        public const int StatusBadgeSize = 48;
        public const int ViewportThumbnailSize = 80;
        public const int ButtonPaddingH = 24;
        /// <summary>
        /// Math.Round sends midpoints to the even integer by default. With a ScaleFactorOverride of
        /// 1.5, ButtonPaddingV 1 scales to 1.5 and rounds to 2, while a base of 3 would give 4.5
        /// and round to 4.
        /// </summary>
        public const int ButtonPaddingV = 1;

        // ─── SVG Logo Resource Paths ───────────────────────────────────────
        public const string LogoResourcePath = "Melratia.Assets.Images.Branding.MelratiaLogo.svg";

        // ─── UI Icon Paths ──────────────────────────────────────────────────
        public const string SelectionActiveIconPath = "Melratia.Assets.Images.AgentChat.selection-active.svg";
        /// <summary>
        /// As with the other resource constants here, the value must equal an embedded resource
        /// name exactly; GetManifestResourceStream returns null for a name that matches none.
        /// </summary>
        public const string SelectionNoneIconPath = "Melratia.Assets.Images.AgentChat.selection-none.svg";
        public const string ChatCloseButtonPath = "Melratia.Assets.Images.AgentChat.Chat window-close.svg";
        public const string ChatExpandButtonPath = "Melratia.Assets.Images.AgentChat.Chat window-expand.svg";
        public const string ChatCollapseButtonPath = "Melratia.Assets.Images.AgentChat.Chat window-collapse.svg";

        // Send button states (Regular/Hover/Disabled/DisabledHover)
        public const string SendButtonEnabledPath = "Melratia.Assets.Images.AgentChat.send-enabled-regular.svg";
        public const string SendButtonEnabledHoverPath = "Melratia.Assets.Images.AgentChat.send-enabled-hover.svg";
        public const string SendButtonDisabledPath = "Melratia.Assets.Images.AgentChat.send-disabled-regular.svg";
        public const string SendButtonDisabledHoverPath = "Melratia.Assets.Images.AgentChat.send-disabled-hover.svg";

        // Attachment button states (Default/Hover/Disabled)
        public const string AttachmentIconDefaultPath = "Melratia.Assets.Images.AgentChat.image attachment-default.svg";
        public const string AttachmentIconHoverPath = "Melratia.Assets.Images.AgentChat.image attachment-hover.svg";
        public const string AttachmentIconDisabledPath = "Melratia.Assets.Images.AgentChat.image attachment-disabled.svg";
        public const string TrashIconPath = "Melratia.Assets.Images.AgentChat.trash-icon.svg";
        public const string TaskHistoryIconPath = "Melratia.Assets.Images.AgentChat.task history.svg";

        // New Task button states (Default/Hover for active, Default/Hover/Disabled for hollow)
        public const string NewTaskDefaultPath = "Melratia.Assets.Images.AgentChat.new task-default.svg";
        public const string NewTaskHoverPath = "Melratia.Assets.Images.AgentChat.new task-hover.svg";
        public const string NewTaskHollowDefaultPath = "Melratia.Assets.Images.AgentChat.new task-hollow-default.svg";
        public const string NewTaskHollowHoverPath = "Melratia.Assets.Images.AgentChat.new task-hollow-hover.svg";
        public const string NewTaskHollowDisabledPath = "Melratia.Assets.Images.AgentChat.new task-hollow-disabled.svg";
        public const string FollowUpDefaultPath = "Melratia.Assets.Images.AgentChat.follow up-default.svg";
        public const string FollowUpHoverPath = "Melratia.Assets.Images.AgentChat.follow up-hover.svg";
        public const string StopTaskButtonDefaultPath = "Melratia.Assets.Images.AgentChat.stop_task_round_default.svg";
        public const string StopTaskButtonHoverPath = "Melratia.Assets.Images.AgentChat.stop_task_round_hover.svg";

        // Task card expand/collapse
        public const string TaskCardCollapsedIconPath = "Melratia.Assets.Images.AgentChat.Task card-collapsed.svg";
        public const string TaskCardExpandedIconPath = "Melratia.Assets.Images.AgentChat.Task card-expanded.svg";
        public const string TaskCompleteIconPath = "Melratia.Assets.Images.AgentChat.task-complete.svg";
        public const string TaskSpinningIconPath = "Melratia.Assets.Images.AgentChat.task-spinning.svg";
        public const string TaskWarningIconPath = "Melratia.Assets.Images.AgentChat.task-warning-icon.svg";
        public const string TaskCancelledIconPath = "Melratia.Assets.Images.AgentChat.task-cancelled.svg";

        // Beta indicator
        public const string BetaIndicatorPath = "Melratia.Assets.Images.Branding.Beta.svg";

        // Licensing state indicators
        public const string LicensingBetaPath = "Melratia.Assets.Images.Branding.Beta.svg";
        /// <summary>
        /// LicensingBetaPath, just above, holds the same resource name as BetaIndicatorPath, so
        /// both load one image.
        /// </summary>
        public const string LicensingSuccessPath = "Melratia.Assets.Images.LicenseManagement.licensing-success.svg";
        public const string LicensingErrorPath = "Melratia.Assets.Images.LicenseManagement.licensing-error.svg";

        // Left side gripper panel buttons (Default colored/Hover/circular)
        public const string SelectionButtonDefaultPath = "Melratia.Assets.Images.AgentChat.selection suggestion-default.svg";
        public const string SelectionButtonHoverPath = "Melratia.Assets.Images.AgentChat.selection suggestion-hover.svg";
        public const string SlashCommandsButtonDefaultPath = "Melratia.Assets.Images.AgentChat.slash functions-default.svg";
        public const string SlashCommandsButtonHoverPath = "Melratia.Assets.Images.AgentChat.slash functions-hover.svg";
        public const string GhPluginButtonDefaultPath = "Melratia.Assets.Images.AgentChat.gh-plugin-default.svg";
        public const string GhPluginButtonHoverPath = "Melratia.Assets.Images.AgentChat.gh-plugin-hover.svg";

        // HITL permission approval buttons
        public const string HitlAllowButtonPath = "Melratia.Assets.Images.AgentChat.hitl-allow.svg";
        public const string HitlRejectEnabledButtonPath = "Melratia.Assets.Images.AgentChat.hitl-reject-enabled.svg";
        public const string HitlRejectDisabledButtonPath = "Melratia.Assets.Images.AgentChat.hitl-reject-disabled.svg";

        // Onboarding illustrations and navigation chrome.
        public const string OnboardingCardInitialPath = "Melratia.Assets.Images.Onboarding.onboarding-initialpage.svg";
        public const string OnboardingCard1Path = "Melratia.Assets.Images.Onboarding.onboarding-1.svg";
        public const string OnboardingCard2Path = "Melratia.Assets.Images.Onboarding.onboarding-2.svg";
        public const string OnboardingCard3Path = "Melratia.Assets.Images.Onboarding.onboarding-3.svg";
        public const string OnboardingCard4Path = "Melratia.Assets.Images.Onboarding.onboarding-4.svg";
        public const string OnboardingCard5Path = "Melratia.Assets.Images.Onboarding.onboarding-5.svg";
        public const string OnboardingDots1Path = "Melratia.Assets.Images.Onboarding.Page-Count-1.svg";
        public const string OnboardingDots2Path = "Melratia.Assets.Images.Onboarding.Page-Count-2.svg";
        public const string OnboardingDots3Path = "Melratia.Assets.Images.Onboarding.Page-Count-3.svg";
        public const string OnboardingDots4Path = "Melratia.Assets.Images.Onboarding.Page-Count-4.svg";
        public const string OnboardingDots5Path = "Melratia.Assets.Images.Onboarding.Page-Count-5.svg";
        public const string OnboardingDots6Path = "Melratia.Assets.Images.Onboarding.Page-Count-6.svg";
        public const string OnboardingBackButtonPath = "Melratia.Assets.Images.Onboarding.back.svg";
        public const string OnboardingNextButtonPath = "Melratia.Assets.Images.Onboarding.next.svg";
        public const string OnboardingLetsGoButtonPath = "Melratia.Assets.Images.Onboarding.Lets_go.svg";

        /// <summary>
        /// The desktop migration set sits under the Offboarding folder segment: four cards and four
        /// page-count images.
        /// </summary>
        public const string DesktopMigrationCard1Path = "Melratia.Assets.Images.Offboarding.offboarding-1.svg";
        public const string DesktopMigrationCard2Path = "Melratia.Assets.Images.Offboarding.offboarding-2.svg";
        public const string DesktopMigrationCard3Path = "Melratia.Assets.Images.Offboarding.offboarding-3.svg";
        public const string DesktopMigrationCard4Path = "Melratia.Assets.Images.Offboarding.offboarding-4.svg";
        /// <summary>
        /// These file names repeat the onboarding page-count names, but the Offboarding segment
        /// makes them separate resources from OnboardingDots1Path through OnboardingDots4Path.
        /// </summary>
        public const string DesktopMigrationDots1Path = "Melratia.Assets.Images.Offboarding.Page-Count-1.svg";
        public const string DesktopMigrationDots2Path = "Melratia.Assets.Images.Offboarding.Page-Count-2.svg";
        public const string DesktopMigrationDots3Path = "Melratia.Assets.Images.Offboarding.Page-Count-3.svg";
        public const string DesktopMigrationDots4Path = "Melratia.Assets.Images.Offboarding.Page-Count-4.svg";

        // ─── Animation JSON Paths ──────────────────────────────────────────
        public const string LoadingAnimationPath = "Melratia.Assets.Animations.MELRATIA loading animation.json";
        /// <summary>
        /// LoadAnimationJson takes either of these names and returns the resource's text, or null
        /// when it is missing or cannot be read.
        /// </summary>
        public const string CompactingAnimationPath = "Melratia.Assets.Animations.MELRATIA compacting animation.json";

        /// <summary>
        /// Loads the Roboto fonts from embedded resources once, on first use of the theme.
        /// Falls back to the system default font family if embedded resources are missing.
        /// </summary>
        static MelratiaTheme()
        {
            // Static field initializers run before this body, so the font caches and FontCacheLock
            // already exist when the fonts load.
            LoadRobotoFonts();
        }

        /// <summary>
        /// Loads Roboto TypeFaces from embedded .ttf resources.
        /// Falls back to system fonts if resources are unavailable.
        /// </summary>
        private static void LoadRobotoFonts()
        {
            // One try covers all six weights, so an exception from any step skips the remaining
            // weights and goes to the catch below.
            try
            {
                // Resources are looked up in the assembly that contains this class, so the fonts
                // have to be embedded there.
                var assembly = Assembly.GetExecutingAssembly();
                // Read before any font is loaded. Every fallback branch below uses it, and so do
                // the GetFont helpers for any weight whose typeface stays null.
                FallbackFamilyName = SystemFonts.Default().FamilyName;
                const string prefix = "Melratia.Assets.Fonts.";

                // Load TypeFaces from embedded resources (Roboto)
                var regularStream = assembly.GetManifestResourceStream(prefix + "Roboto-Regular.ttf");
                if (regularStream != null)
                {
                    // The stream is passed to FontTypeface, and the resulting face is both kept
                    // for the GetFont helpers and used for the size-10 static font.
                    RegularTypeface = new FontTypeface(regularStream);
                    MelratiaFontRegular = new Font(RegularTypeface, MelratiaLabelXXS);
                }
                else
                {
                    // For a missing resource, the font is built from the system default family at
                    // the same size of 10. Regular and Light fall back with FontStyle.None.
                    // Medium, SemiBold, Bold and ExtraBold all fall back with FontStyle.Bold, so
                    // without the resources those four look alike.
                    MelratiaFontRegular = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.None);
                    Logger.Warning($"Roboto-Regular not found — using fallback '{FallbackFamilyName}'");
                }

                var mediumStream = assembly.GetManifestResourceStream(prefix + "Roboto-Medium.ttf");
                if (mediumStream != null)
                {
                    MediumTypeface = new FontTypeface(mediumStream);
                    MelratiaFontMedium = new Font(MediumTypeface, MelratiaLabelXXS);
                }
                else
                {
                    MelratiaFontMedium = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.Bold);
                    Logger.Warning($"Roboto-Medium not found — using fallback '{FallbackFamilyName}'");
                }

                var lightStream = assembly.GetManifestResourceStream(prefix + "Roboto-Light.ttf");
                if (lightStream != null)
                {
                    LightTypeface = new FontTypeface(lightStream);
                    MelratiaFontLight = new Font(LightTypeface, MelratiaLabelXXS);
                }
                else
                {
                    MelratiaFontLight = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.None);
                    Logger.Warning($"Roboto-Light not found — using fallback '{FallbackFamilyName}'");
                }

                var semiBoldStream = assembly.GetManifestResourceStream(prefix + "Roboto-SemiBold.ttf");
                if (semiBoldStream != null)
                {
                    SemiBoldTypeface = new FontTypeface(semiBoldStream);
                    MelratiaFontSemiBold = new Font(SemiBoldTypeface, MelratiaLabelXXS);
                }
                else
                {
                    MelratiaFontSemiBold = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.Bold);
                    Logger.Warning($"Roboto-SemiBold not found — using fallback '{FallbackFamilyName}'");
                }

                var boldStream = assembly.GetManifestResourceStream(prefix + "Roboto-Bold.ttf");
                if (boldStream != null)
                {
                    BoldTypeface = new FontTypeface(boldStream);
                    MelratiaFontBold = new Font(BoldTypeface, MelratiaLabelXXS);
                }
                else
                {
                    MelratiaFontBold = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.Bold);
                    Logger.Warning($"Roboto-Bold not found — using fallback '{FallbackFamilyName}'");
                }

                var extraBoldStream = assembly.GetManifestResourceStream(prefix + "Roboto-ExtraBold.ttf");
                if (extraBoldStream != null)
                {
                    ExtraBoldTypeface = new FontTypeface(extraBoldStream);
                    MelratiaFontExtraBold = new Font(ExtraBoldTypeface, MelratiaLabelXXS);
                }
                else
                {
                    MelratiaFontExtraBold = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.Bold);
                    Logger.Warning($"Roboto-ExtraBold not found — using fallback '{FallbackFamilyName}'");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"Exception loading Roboto fonts: {ex.GetType().Name}: {ex.Message}. Using system default.");
                // Ultimate fallback: use system default family
                FallbackFamilyName = SystemFonts.Default().FamilyName;
                // All six static fonts are replaced, including any already built from an embedded
                // typeface. Typeface fields set before the exception keep their values, so the
                // GetFont helper for such a weight still builds from the embedded face while its
                // static font uses the fallback family.
                MelratiaFontRegular = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.None);
                MelratiaFontMedium = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.Bold);
                MelratiaFontLight = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.None);
                MelratiaFontSemiBold = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.Bold);
                MelratiaFontBold = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.Bold);
                MelratiaFontExtraBold = new Font(FallbackFamilyName, MelratiaLabelXXS, FontStyle.Bold);
            }
        }

        // ─── Font helpers with caching (thread-safe) ───────────────────────

        /// <summary>
        /// Generic cached font creation. Returns a cached font or creates one.
        /// All font caching is thread-safe via lock.
        /// </summary>
        private static Font GetCachedFont(FontTypeface? typeface, string fallbackFamily, FontStyle? fallbackStyle,
            float size, Dictionary<float, Font> cache)
        {
            // One lock serves every weight's cache, and both the lookup and the insert happen
            // inside it, so two threads asking for the same size and weight receive the same Font
            // instance.
            lock (FontCacheLock)
            {
                // The key is the exact float passed in, which for the public helpers is the size
                // after scaling; sizes that differ in any bit get separate entries.
                if (cache.TryGetValue(size, out var cached))
                    return cached;

                Font font;
                // The typeface decides the weight here; fallbackFamily and fallbackStyle are used
                // only when it is null.
                if (typeface != null)
                {
                    font = new Font(typeface, size);
                }
                else
                {
                    // A null style, as passed for regular and light, means FontStyle.None.
                    font = fallbackStyle.HasValue
                        ? new Font(fallbackFamily, size, fallbackStyle.Value)
                        : new Font(fallbackFamily, size, FontStyle.None);
                }

                // Each cached Font is handed to every later caller asking for this weight and
                // size, and the entry is never removed.
                cache[size] = font;
                return font;
            }
        }

        /// <summary>Returns a cached font for the given weight, scaled by platform.</summary>
        public static Font GetFontRegular(float size, bool applyScaling = true)
        {
            // With applyScaling on, the size is multiplied by ScaleFactor first: 14 becomes 11.2
            // on Windows when the screen probe succeeds, and stays 14 on macOS. With it off, the
            // size is used as given. Either way the result is the cache key.
            float scaledSize = applyScaling ? ScaleSize(size) : size;
            return GetCachedFont(RegularTypeface, FallbackFamilyName, null, scaledSize, RegularFontCache);
        }

        /// <summary>Returns the primary UI font (MelratiaFontRegular) at the given size — cached and scaled.</summary>
        public static Font GetFont(float size) => GetFontRegular(size);

        /// <summary>Returns a cached medium-weight font (on-demand, not cached in static field).</summary>
        public static Font GetFontMedium(float size, bool applyScaling = true)
        {
            float scaledSize = applyScaling ? ScaleSize(size) : size;
            // Falls back to the system family with FontStyle.Bold when the medium typeface is
            // missing, so its fallback fonts match the bold ones in style but live in a separate
            // cache.
            return GetCachedFont(MediumTypeface, FallbackFamilyName, FontStyle.Bold, scaledSize, MediumFontCache);
        }

        /// <summary>Returns a cached light-weight font, scaled by default, with thread-safe caching.</summary>
        public static Font GetFontLight(float size, bool applyScaling = true)
        {
            float scaledSize = applyScaling ? ScaleSize(size) : size;
            // Passes a null style, so a missing light typeface gives FontStyle.None, the same as
            // regular, though in its own cache.
            return GetCachedFont(LightTypeface, FallbackFamilyName, null, scaledSize, LightFontCache);
        }

        /// <summary>Semi-bold font weight for section headers and emphasis.</summary>
        public static Font GetFontSemiBold(float size, bool applyScaling = true)
        {
            float scaledSize = applyScaling ? ScaleSize(size) : size;
            // Like medium and bold, falls back to FontStyle.Bold when its typeface is null.
            return GetCachedFont(SemiBoldTypeface, FallbackFamilyName, FontStyle.Bold, scaledSize, SemiBoldFontCache);
        }

        /// <summary>Bold font weight for headings and strong UI elements.</summary>
        public static Font GetFontBold(float size, bool applyScaling = true)
        {
            float scaledSize = applyScaling ? ScaleSize(size) : size;
            return GetCachedFont(BoldTypeface, FallbackFamilyName, FontStyle.Bold, scaledSize, BoldFontCache);
        }

        /// <summary>Extra-bold font weight for display text and logo wordmarks.</summary>
        public static Font GetFontExtraBold(float size, bool applyScaling = true)
        {
            float scaledSize = applyScaling ? ScaleSize(size) : size;
            return GetCachedFont(ExtraBoldTypeface, FallbackFamilyName, FontStyle.Bold, scaledSize, ExtraBoldFontCache);
        }

        // ─── Resource Loading Helpers ───────────────────────────────────────

        /// <summary>
        /// Loads an animation JSON string from embedded resources.
        /// Returns null if resource not found.
        /// </summary>
        public static string? LoadAnimationJson(string resourcePath)
        {
            // Any exception yields null, the same result as a missing resource, so a caller cannot
            // tell the two apart.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // A using declaration accepts a null value, so the null check can follow it; the
                // stream and the reader are disposed when the method returns.
                using var stream = assembly.GetManifestResourceStream(resourcePath);
                if (stream == null) return null;
                // StreamReader without an encoding argument reads UTF-8 and honors a byte order
                // mark if present; ReadToEnd returns the whole resource as one string.
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch
            {
                return null;
            }
        }
    }
}
