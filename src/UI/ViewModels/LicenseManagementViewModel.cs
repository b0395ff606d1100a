/*
 * Drives the license and account dialog as a state machine whose CurrentState selects the page,
 * the primary button text and what that button does. On construction it either starts on a given
 * state or runs InitializeLicenseStateAsync. That method prefers a signed-in token account, then
 * validates any stored license and maps the outcome to a state. ExecuteButtonActionAsync
 * dispatches on CurrentState into file connection, browser sign-in or claim handoffs, retry, or
 * opening the account page. The handoffs share one cancellation source, so starting one cancels
 * the previous one. Cleanup must be called when the dialog closes to detach the static
 * AccountClaimed handler.
 */
using CyreTra.UI.ViewModels;
using CyreTra.UI.ViewModels.Base;
using CyreTra.UI.ViewModels.Commands;
using CyreTra.Core;
using CyreTra.Core.Client;
using CyreTra.Core.Common;
using CyreTra.Core.Config;
using CyreTra.Core.Logging;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CyreTra.UI.ViewModels
{
    /// <summary>
    /// Most setters follow one pattern: store through SetProperty, and only when that reports a
    /// change, clear stale messages and refresh dependent bindings or command state.
    /// </summary>
    public class LicenseManagementViewModel : ViewModelBase
    {
        #region Constants

        /// <summary>
        /// Generic loading message shown during validation
        /// </summary>
        private const string GenericLoadingMessage = "Connecting to Melratia...";

        /// <summary>
        /// Trial type identifier for beta invitation trial
        /// </summary>
        private const string BetaInvitationTrialType = "BetaInvitation";

        /// <summary>
        /// Trial type identifier for limited trial (non-beta)
        /// </summary>
        private const string LimitedTrialType = "LimitedTrial";

        #endregion

        #region Fields

        /// <summary>
        /// Required collaborator, guaranteed non-null by the constructor; used to read, validate
        /// and clear the stored license.
        /// </summary>
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// First and last name inputs clear NameValidationMessage on edit, while the combined name,
        /// company, role and CAD fields below clear FormValidationMessage instead.
        /// </summary>
        private string _firstNameInput = string.Empty;
        private string _lastNameInput = string.Empty;
        private string _nameInput = string.Empty;
        private string _companyInput = string.Empty;
        private string _roleInput = string.Empty;
        private string _cadSoftwareInput = string.Empty;
        /// <summary>
        /// Raw license key typed by the user, distinct from _licenseKey, which only ever receives a
        /// masked or empty value in this class.
        /// </summary>
        private string _licenseKeyInput = string.Empty;
        private string _userIdInput = string.Empty;
        private string _errorMessage = string.Empty;
        /// <summary>
        /// Display copy of the stored key; every assignment here passes through MaskLicenseKey or
        /// resets it to empty.
        /// </summary>
        private string _licenseKey = string.Empty;
        private string _machineFingerprint = string.Empty;
        /// <summary>
        /// Takes "Valid", "Unconfirmed" (server not reached), "Invalid", "No License" or "Error",
        /// and is emptied when the license is cleared.
        /// </summary>
        private string _validationStatus = string.Empty;
        private string _tier = string.Empty;
        private string _licenseId = string.Empty;
        /// <summary>
        /// Null when no expiry is known; changes also notify DaysUntilExpiry and
        /// ExpirationDisplayText because both are computed from it.
        /// </summary>
        private DateTime? _expirationDate;
        private bool _hasLicense;
        private bool _isLoading;
        /// <summary>
        /// True while ConnectFileAsync is running, and it forces ButtonEnabled to false whatever
        /// the state. It has no property, so each change must raise ButtonEnabled and
        /// CanExecuteChanged by hand.
        /// </summary>
        private bool _isConnecting;
        private bool _hasAcceptedRegistrationTerms;
        /// <summary>
        /// Seeded once from the app settings when the instance is built; false when the instance or
        /// its settings are null. This class only reads that setting.
        /// </summary>
        private bool _dontAskAgainOnNewFiles = CyreTra.Instance?.AppSettings?.DontPromptOnNewFiles ?? false;

        // Field validation messages (shown under individual inputs)
        private string _nameValidationMessage = string.Empty;
        private string _formValidationMessage = string.Empty;
        private string _licenseKeyValidationMessage = string.Empty;
        private string _emailValidationMessage = string.Empty;
        private string _termsValidationMessage = string.Empty;

        // Cross-platform state machine fields
        private LicenseManagementState _currentState;
        /// <summary>
        /// Spinner text for the Loading state: the generic connecting message during validation, or
        /// a browser-wait message during handoffs.
        /// </summary>
        private string _loadingMessage = string.Empty;
        /// <summary>
        /// True while the stored license or account is being checked.
        /// </summary>
        private bool _isValidatingStoredLicense;

        // Trial type field
        private string _selectedTrialType = string.Empty;

        // Account email reported by license validation or by a completed claim.
        private string _claimEmail = string.Empty;
        // Email of the signed-in account. Empty when no account is signed in.
        private string _accountEmail = string.Empty;
        /// <summary>
        /// Text produced by FormatPlanDisplay for the signed-in account, and emptied on sign-out.
        /// </summary>
        private string _accountPlanDisplay = string.Empty;
        /// <summary>
        /// Filled in by LoadActingAccountAsync after AccountInfo is shown, so it can appear
        /// slightly after the rest of that page.
        /// </summary>
        private string _actingAccountDisplay = string.Empty;
        /// <summary>
        /// One source per browser handoff. ResetHandoffCts cancels and replaces it, so a new
        /// sign-in or claim makes any earlier one give up, and Cleanup cancels the last one.
        /// </summary>
        private CancellationTokenSource? _handoffCts;

        #endregion

        #region Events

        /// <summary>
        /// Raised only after StartConnectionAsync succeeds and AutoStart has been saved.
        /// </summary>
        public event EventHandler LinkFileSucceeded;

        /// <summary>
        /// Raised when the dialog should close.
        /// </summary>
        public event EventHandler CloseRequested;

        #endregion

        #region Constructor

        /// <summary>
        /// initialState lets callers open straight onto a page, such as ContactSupport, without any
        /// network check.
        /// </summary>
        public LicenseManagementViewModel(LicenseManager licenseManager, LicenseManagementState? initialState = null)
        {
            // Fails fast here, because every later path dereferences the manager without a null
            // check.
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            Logger.Debug("[LicenseVM] Constructor called");

            // Enabled only while HasLicense is true; the HasLicense setter re-queries it whenever
            // the flag flips.
            ClearLicenseCommand = new RelayCommand(
                () => OnClearLicense(),
                () => HasLicense
            );

            // The button is enabled through ButtonEnabled, which is re-queried on every state
            // change and around connection attempts.
            ButtonActionCommand = new RelayCommand(
                async () => await ExecuteButtonActionAsync(),
                () => ButtonEnabled
            );

            // Move the dialog forward when an account claim completes.
            AccountAuthService.AccountClaimed += OnAccountClaimed;

            // Start on a fixed state without running the license-validation init below.
            if (initialState.HasValue)
            {
                // Writes the field directly, bypassing the CurrentState setter, so the dependent
                // notifications are raised explicitly for bindings that attach later.
                _currentState = initialState.Value;
                OnPropertyChanged(nameof(CurrentState));
                OnPropertyChanged(nameof(ButtonText));
                OnPropertyChanged(nameof(ButtonEnabled));
            }
            else
            {
                // Backing fields are set before the first await so the dialog renders the spinner
                // at once. The task is discarded because InitializeLicenseStateAsync catches its
                // own exceptions.
                _isValidatingStoredLicense = true;
                _loadingMessage = GenericLoadingMessage;
                _currentState = LicenseManagementState.Loading;
                _ = InitializeLicenseStateAsync();
            }
        }

        #endregion

        #region Properties

        public string FirstNameInput
        {
            get => _firstNameInput;
            set
            {
                // Clearing the errors and re-querying the button happen only when SetProperty
                // reports a change, so assigning an equal value leaves existing messages in place.
                if (SetProperty(ref _firstNameInput, value))
                {
                    if (!string.IsNullOrEmpty(ErrorMessage))
                    {
                        ErrorMessage = string.Empty;
                    }
                    // Clear field validation message when user starts typing
                    if (!string.IsNullOrEmpty(NameValidationMessage))
                    {
                        NameValidationMessage = string.Empty;
                    }
                    (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string LastNameInput
        {
            get => _lastNameInput;
            set
            {
                // Same behaviour as FirstNameInput: both name fields share NameValidationMessage,
                // so editing either one clears it.
                if (SetProperty(ref _lastNameInput, value))
                {
                    if (!string.IsNullOrEmpty(ErrorMessage))
                    {
                        ErrorMessage = string.Empty;
                    }
                    // Clear field validation message when user starts typing
                    if (!string.IsNullOrEmpty(NameValidationMessage))
                    {
                        NameValidationMessage = string.Empty;
                    }
                    (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string NameInput
        {
            get => _nameInput;
            set
            {
                // Unlike the first and last name fields, the combined form inputs clear
                // FormValidationMessage and leave ErrorMessage untouched.
                if (SetProperty(ref _nameInput, value))
                {
                    if (!string.IsNullOrEmpty(FormValidationMessage))
                    {
                        FormValidationMessage = string.Empty;
                    }
                    (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string CompanyInput
        {
            get => _companyInput;
            set
            {
                if (SetProperty(ref _companyInput, value))
                {
                    if (!string.IsNullOrEmpty(FormValidationMessage))
                    {
                        FormValidationMessage = string.Empty;
                    }
                    (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string RoleInput
        {
            get => _roleInput;
            set
            {
                if (SetProperty(ref _roleInput, value))
                {
                    if (!string.IsNullOrEmpty(FormValidationMessage))
                    {
                        FormValidationMessage = string.Empty;
                    }
                    (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string CadSoftwareInput
        {
            get => _cadSoftwareInput;
            set
            {
                if (SetProperty(ref _cadSoftwareInput, value))
                {
                    if (!string.IsNullOrEmpty(FormValidationMessage))
                    {
                        FormValidationMessage = string.Empty;
                    }
                    (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string LicenseKeyInput
        {
            get => _licenseKeyInput;
            set
            {
                // Does not re-query the button command, so editing the key never changes
                // ButtonEnabled.
                if (SetProperty(ref _licenseKeyInput, value))
                {
                    if (!string.IsNullOrEmpty(ErrorMessage))
                    {
                        ErrorMessage = string.Empty;
                    }
                    // Clear field validation message when user starts typing
                    if (!string.IsNullOrEmpty(LicenseKeyValidationMessage))
                    {
                        LicenseKeyValidationMessage = string.Empty;
                    }
                }
            }
        }

        public string UserIdInput
        {
            get => _userIdInput;
            set
            {
                // Editing the user id clears the email message, since both describe the same
                // input.
                if (SetProperty(ref _userIdInput, value))
                {
                    if (!string.IsNullOrEmpty(ErrorMessage))
                    {
                        ErrorMessage = string.Empty;
                    }
                    // Clear field validation message when user starts typing
                    if (!string.IsNullOrEmpty(EmailValidationMessage))
                    {
                        EmailValidationMessage = string.Empty;
                    }
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// Holds the masked display form; for example "ABCD1234EFGH" is shown as "ABCD****EFGH".
        /// </summary>
        public string LicenseKey
        {
            get => _licenseKey;
            set => SetProperty(ref _licenseKey, value);
        }

        public string MachineFingerprint
        {
            get => _machineFingerprint;
            set => SetProperty(ref _machineFingerprint, value);
        }

        public string ValidationStatus
        {
            get => _validationStatus;
            set => SetProperty(ref _validationStatus, value);
        }

        public string Tier
        {
            get => _tier;
            set => SetProperty(ref _tier, value);
        }

        public string LicenseId
        {
            get => _licenseId;
            set => SetProperty(ref _licenseId, value);
        }

        public DateTime? ExpirationDate
        {
            get => _expirationDate;
            set
            {
                // The two derived properties read ExpirationDate, so they are re-announced only
                // after a real change.
                if (SetProperty(ref _expirationDate, value))
                {
                    OnPropertyChanged(nameof(DaysUntilExpiry));
                    OnPropertyChanged(nameof(ExpirationDisplayText));
                }
            }
        }

        /// <summary>
        /// Null when no expiry is known. Otherwise it is whole days rounded up from local now, with
        /// no time-zone conversion of either DateTime.
        /// </summary>
        public int? DaysUntilExpiry
        {
            get
            {
                if (!ExpirationDate.HasValue)
                    return null;

                // Examples: 2.1 days left gives 3, 0.5 gives 1, and -0.9 rounds up to 0, so an
                // expiry less than a day past still yields 0.
                var timeSpan = ExpirationDate.Value - DateTime.Now;
                // Use Ceiling to round up: 0.5 days = 1 day remaining, not 0
                return (int)Math.Ceiling(timeSpan.TotalDays);
            }
        }

        /// <summary>
        /// Computed on each read and not refreshed by a timer, so it changes only when some bound
        /// property is re-announced.
        /// </summary>
        public string ExpirationDisplayText
        {
            get
            {
                if (!ExpirationDate.HasValue)
                {
                    // During expired state, ExpirationDate may be null even though HasLicense is false
                    // Show "License Expired" instead of misleading "No License Found"
                    if (CurrentState == LicenseManagementState.InvalidLicense)
                        return "License Expired";
                    // No expiry and not invalid, for instance before validation or after a
                    // sign-in, shows nothing rather than a misleading status.
                    return string.Empty;
                }

                // In the invalid state the date is always reported as the expiry date, even when
                // it still lies in the future.
                if (CurrentState == LicenseManagementState.InvalidLicense)
                {
                    return $"License Expired on {ExpirationDate.Value:MM/dd/yyyy}";
                }

                var days = DaysUntilExpiry;
                Logger.Debug($"[ExpirationText] ExpirationDate: {ExpirationDate.Value}, DateTime.Now: {DateTime.Now}, Days: {days}, TotalDays: {(ExpirationDate.Value - DateTime.Now).TotalDays}");

                // Zero or negative days reads as expired; with -0.9 days remaining, Ceiling gives
                // 0 and the license shows as expired on its date.
                if (days <= 0)
                {
                    return $"License Expired on {ExpirationDate.Value:MM/dd/yyyy}";
                }

                // With 0.1 days remaining, DaysUntilExpiry is 1, so this reads "License Expires in
                // 1 days".
                return $"License Expires in {days} days";
            }
        }

        public bool HasLicense
        {
            get => _hasLicense;
            set
            {
                // ClearLicenseCommand's CanExecute reads HasLicense, so it must be re-queried when
                // the flag changes.
                if (SetProperty(ref _hasLicense, value))
                {
                    (ClearLicenseCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            // Set around CheckLicenseStatusAsync, the startup validation and
            // LoadLicenseStatusAsync.
            set => SetProperty(ref _isLoading, value);
        }

        #region Validation Message Properties

        /// <summary>
        /// Validation message for License Key field (shown directly under input field)
        /// </summary>
        public string LicenseKeyValidationMessage
        {
            get => _licenseKeyValidationMessage;
            set => SetProperty(ref _licenseKeyValidationMessage, value);
        }

        /// <summary>
        /// Validation message for Name fields (First Name / Last Name)
        /// </summary>
        public string NameValidationMessage
        {
            get => _nameValidationMessage;
            set => SetProperty(ref _nameValidationMessage, value);
        }

        /// <summary>
        /// Validation message for unified form (Name/Company/Role/CAD Software)
        /// </summary>
        public string FormValidationMessage
        {
            get => _formValidationMessage;
            set => SetProperty(ref _formValidationMessage, value);
        }

        /// <summary>
        /// Validation message for Email field (shown directly under input field)
        /// </summary>
        public string EmailValidationMessage
        {
            get => _emailValidationMessage;
            set => SetProperty(ref _emailValidationMessage, value);
        }

        #endregion

        public string TermsValidationMessage
        {
            get => _termsValidationMessage;
            set => SetProperty(ref _termsValidationMessage, value);
        }

        public bool HasAcceptedRegistrationTerms
        {
            get => _hasAcceptedRegistrationTerms;
            set
            {
                // Checking or unchecking the terms clears a stale general error either way.
                if (SetProperty(ref _hasAcceptedRegistrationTerms, value))
                {
                    if (!string.IsNullOrEmpty(ErrorMessage))
                    {
                        ErrorMessage = string.Empty;
                    }
                    // Only a checked box clears the terms message; unchecking leaves any existing
                    // message visible.
                    if (value && !string.IsNullOrEmpty(TermsValidationMessage))
                    {
                        TermsValidationMessage = string.Empty;
                    }
                    (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }
        public bool DontAskAgainOnNewFiles
        {
            get => _dontAskAgainOnNewFiles;
            set => SetProperty(ref _dontAskAgainOnNewFiles, value);
        }

        /// <summary>
        /// Derived from IsLoading on each read.
        /// </summary>
        public bool CanRegisterNow => !IsLoading;

        /// <summary>
        /// Current state in the cross-platform state machine flow.
        /// Button text and visibility in the view are driven by this property.
        /// </summary>
        public LicenseManagementState CurrentState
        {
            get => _currentState;
            set
            {
                // ButtonText and ButtonEnabled are pure functions of the state, so they are
                // re-announced with it and the command's CanExecute is re-queried.
                if (SetProperty(ref _currentState, value))
                {
                    OnPropertyChanged(nameof(ButtonText));
                    OnPropertyChanged(nameof(ButtonEnabled));
                    (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Message displayed during loading state (overlay spinner text).
        /// </summary>
        public string LoadingMessage
        {
            get => _loadingMessage;
            set => SetProperty(ref _loadingMessage, value);
        }

        /// <summary>
        /// Trial type selected (BetaInvitation or LimitedTrial).
        /// </summary>
        public string SelectedTrialType
        {
            get => _selectedTrialType;
            set => SetProperty(ref _selectedTrialType, value);
        }

        /// <summary>
        /// The account email reported by license validation or by a completed claim.
        /// </summary>
        public string ClaimEmail
        {
            // Set privately from validation results or a completed claim handoff; blank values
            // never overwrite it.
            get => _claimEmail;
            private set => SetProperty(ref _claimEmail, value);
        }

        /// <summary>
        /// Email of the signed-in account. Empty when no account is signed in.
        /// </summary>
        public string AccountEmail
        {
            // Set when AccountInfo is reached through a stored token account, and emptied on
            // sign-out.
            get => _accountEmail;
            private set => SetProperty(ref _accountEmail, value);
        }

        /// <summary>
        /// Human-readable account plan label for the AccountInfo page.
        /// </summary>
        public string AccountPlanDisplay
        {
            get => _accountPlanDisplay;
            private set => SetProperty(ref _accountPlanDisplay, value);
        }

        public string ActingAccountDisplay
        {
            get => _actingAccountDisplay;
            private set => SetProperty(ref _actingAccountDisplay, value);
        }

        /// <summary>
        /// True while the stored license or account is being checked.
        /// </summary>
        public bool IsValidatingStoredLicense
        {
            // Set to true on each validation or handoff entry; this class never sets it back to
            // false.
            get => _isValidatingStoredLicense;
            private set => SetProperty(ref _isValidatingStoredLicense, value);
        }

        /// <summary>
        /// Dynamic button text based on current state.
        /// </summary>
        public string ButtonText => CurrentState switch
        {
            LicenseManagementState.Loading => string.Empty,
            LicenseManagementState.InvalidLicense => "Sign In",
            LicenseManagementState.ServerUnreachable => "Retry",
            LicenseManagementState.Success => "Use Melratia in this file",
            LicenseManagementState.LinkFile => "Yes, let's go!",
            LicenseManagementState.ContactSupport => "Close",
            LicenseManagementState.BetaMigration => "Set Up My Account",
            LicenseManagementState.AccountSetupComplete => "Continue with Melratia!",
            LicenseManagementState.WelcomeSignIn => "Sign In",
            LicenseManagementState.AccountInfo => "Manage Account",
            _ => "Sign In",
        };

        /// <summary>
        /// Path of the active document, or empty when it has none.
        /// </summary>
        public string CurrentFilePath =>
            Rhino.RhinoDoc.ActiveDoc?.Path ?? string.Empty;

        /// <summary>
        /// Dynamic button enabled state, delegating to current state.
        /// </summary>
        public bool ButtonEnabled
        {
            get
            {
                // A connection in flight disables the button in every state, so a second click
                // cannot start a parallel ConnectFileAsync.
                if (_isConnecting)
                    return false;

                // Only Loading disables the button here; every other state, including unlisted
                // ones, leaves it enabled.
                return CurrentState switch
                {
                    LicenseManagementState.Loading => false,
                    LicenseManagementState.InvalidLicense => true,
                    LicenseManagementState.ServerUnreachable => true,
                    LicenseManagementState.BetaMigration => true,
                    LicenseManagementState.AccountSetupComplete => true,
                    LicenseManagementState.WelcomeSignIn => true,
                    LicenseManagementState.AccountInfo => true,
                    _ => true,
                };
            }
        }

        /// <summary>
        /// Clears the stored license; its availability follows HasLicense.
        /// </summary>
        public ICommand ClearLicenseCommand { get; }
        /// <summary>
        /// Runs ExecuteButtonActionAsync, which acts on whatever CurrentState is at click time.
        /// </summary>
        public ICommand ButtonActionCommand { get; }

        #endregion

        #region Error Message Normalization

        /// <summary>
        /// Converts technical error messages from HTTP responses into user-friendly messages
        /// </summary>
        private string NormalizeErrorMessage(string? errorMessage, string? fallbackMessage = null)
        {
            // Blank or whitespace input returns the caller's fallback, or a generic retry message
            // when there is none.
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                return fallbackMessage ?? "An unexpected error occurred. Please try again.";
            }

            // All checks below are plain substring tests on the lower-cased text, tried top to
            // bottom, and the first match wins.
            var lowerMessage = errorMessage.ToLowerInvariant();

            // Timeout errors
            if (lowerMessage.Contains("timeout") || lowerMessage.Contains("timed out"))
            {
                // Timeouts are checked first, so "504 gateway timeout" lands here and not on the
                // 5xx message further down.
                return "Connection timed out. Please check your internet connection and try again.";
            }

            // Network errors
            if (lowerMessage.Contains("no such host") || lowerMessage.Contains("could not resolve host"))
            {
                // DNS failures are reported as reachability problems, ahead of any status-code
                // check.
                return "Unable to reach the server. Please check your internet connection.";
            }

            if (lowerMessage.Contains("connection refused") || lowerMessage.Contains("no connection could be made"))
            {
                return "Unable to connect to the server. Please try again later.";
            }

            // HTTP status code errors
            if (lowerMessage.Contains("400") || lowerMessage.Contains("bad request"))
            {
                // Check for specific 400 error messages
                if (lowerMessage.Contains("invalid") && lowerMessage.Contains("email"))
                {
                    // Inside the 400 branch, the more specific email and license phrasings are
                    // tested before the duplicate-email and missing-field cases.
                    return "Please enter a valid email address.";
                }
                if (lowerMessage.Contains("invalid") && lowerMessage.Contains("license"))
                {
                    return "Invalid license key. Please check your license key and try again.";
                }
                if (lowerMessage.Contains("email"))
                {
                    if (lowerMessage.Contains("exists") || lowerMessage.Contains("already"))
                    {
                        // Fires only when "email" and "exists" or "already" appear together; for
                        // example "400: email already exists" gives this message.
                        return "This email is already registered. Please use a different email.";
                    }
                }
                if (lowerMessage.Contains("required"))
                {
                    return "Please fill in all required fields.";
                }
                // Any other text containing "400" or "bad request" ends here, regardless of later
                // rules such as the expired or revoked checks.
                return "Invalid request. Please check your input and try again.";
            }

            if (lowerMessage.Contains("401") || lowerMessage.Contains("unauthorized"))
            {
                return "Authentication failed. Please check your license key  and try again.";
            }

            if (lowerMessage.Contains("403") || lowerMessage.Contains("forbidden"))
            {
                return "Access denied. Please contact support for assistance.";
            }

            if (lowerMessage.Contains("404") || lowerMessage.Contains("not found"))
            {
                // "not found" anywhere in the text also matches, so non-HTTP messages using that
                // phrase map to the license-not-found text.
                return "License not found. Please check your license details or register a new license.";
            }

            if (lowerMessage.Contains("409") || lowerMessage.Contains("conflict"))
            {
                // Conflict responses are presented as the license being bound to another machine.
                return "This license is already registered on another machine. Please use a different license.";
            }

            if (lowerMessage.Contains("429") || lowerMessage.Contains("too many requests"))
            {
                return "Too many attempts. Please wait a moment and try again.";
            }

            if (lowerMessage.Contains("500") || lowerMessage.Contains("internal server") || lowerMessage.Contains("server error"))
            {
                // Checked before the 502/503/504 group, so text containing both "500" and a
                // gateway phrase gets the generic server-error message.
                return "Server error. Please try again later or contact support.";
            }

            if (lowerMessage.Contains("502") || lowerMessage.Contains("bad gateway") ||
                lowerMessage.Contains("503") || lowerMessage.Contains("service unavailable") ||
                lowerMessage.Contains("504") || lowerMessage.Contains("gateway timeout"))
            {
                return "Server temporarily unavailable. Please try again in a few moments.";
            }

            // License validation errors
            if (lowerMessage.Contains("expired"))
            {
                // Expiry and revocation are checked only after every status-code rule, so "403
                // license expired" reads as access denied.
                return "Your license has expired. Please renew your license or contact support.";
            }

            if (lowerMessage.Contains("revoked"))
            {
                return "This license has been revoked. Please contact support for assistance.";
            }

            if (lowerMessage.Contains("machine fingerprint") || lowerMessage.Contains("fingerprint mismatch"))
            {
                // Fingerprint wording maps to a machine-binding message.
                return "License validation failed. This license is registered to a different machine.";
            }

            if (lowerMessage.Contains("max") && lowerMessage.Contains("concurrent"))
            {
                // Requires both "max" and "concurrent" anywhere in the text, in any order.
                return "Maximum concurrent connections reached. Please close other sessions.";
            }

            // Email validation errors
            if (lowerMessage.Contains("email") && lowerMessage.Contains("format"))
            {
                return "Please enter a valid email address.";
            }

            if (lowerMessage.Contains("email") && lowerMessage.Contains("domain"))
            {
                return "Email domain not allowed. Please use a different email address.";
            }

            // Registration errors
            if (lowerMessage.Contains("registration failed"))
            {
                if (lowerMessage.Contains("400"))
                {
                    // The inner 400 test means "registration failed" text asks the user to check
                    // the key.
                    return "Registration failed. Please check your license key and try again.";
                }
                return "Registration failed. Please try again or contact support.";
            }

            // Validation errors
            if (lowerMessage.Contains("validation failed") || lowerMessage.Contains("validation error"))
            {
                return "License validation failed. Please check your license details.";
            }

            // A general invalid-license rule for texts not caught by the 400 branch, such as
            // "invalid license" with no status code.
            if (lowerMessage.Contains("invalid") && lowerMessage.Contains("license"))
            {
                return "Invalid license. Please check your license key or get a new license.";
            }

            // Generic license errors
            if (lowerMessage.Contains("license"))
            {
                // Messages that mention "license" but matched nothing more specific prefer the
                // caller's fallback over the built-in text.
                return fallbackMessage ?? "License error. Please check your license details or contact support.";
            }

            // Default fallback
            return fallbackMessage ?? "An error occurred. Please try again or contact support.";
        }

        #endregion

        #region Cross-Platform State Machine Logic

        /// <summary>
        /// Checks the current license status.
        /// If license is valid, advances to LinkFile or AccountInfo.
        /// Otherwise, shows the matching sign-in, migration, offline or invalid state.
        /// </summary>
        private async Task CheckLicenseStatusAsync()
        {
            // Used by the Retry button. Unlike the startup path it does not look for a signed-in
            // token account first; it goes straight to the stored license.
            try
            {
                // The Loading state and spinner are shown before any await so the user sees
                // progress during both the storage read and the network validation.
                IsValidatingStoredLicense = true;
                LoadingMessage = GenericLoadingMessage;
                CurrentState = LicenseManagementState.Loading;
                IsLoading = true;
                ErrorMessage = string.Empty;

                // A null result means no license is stored, which is treated as a first run.
                var storedLicense = await _licenseManager.GetStoredLicenseInfoAsync();

                // No stored license → cold start (#482)
                if (storedLicense == null)
                {
                    // The finally block still clears IsLoading after this early return.
                    CurrentState = LicenseManagementState.WelcomeSignIn;
                    Logger.Debug("No stored license found during status check → Welcome (#482)");
                    return;
                }

                // Stored license exists → validate
                var validation = await _licenseManager.ValidateLicenseAsync();

                // Expired but claimable → BetaMigration page (#497)
                if (validation.ClaimableExpired)
                {
                    // ClaimableExpired is checked before IsValid, so an expired license that can
                    // be claimed goes to the migration page instead of the invalid page.
                    HasLicense = true;
                    LicenseKey = MaskLicenseKey(storedLicense.LicenseKey);
                    LicenseId = storedLicense.LicenseId;
                    UpdateClaimEmailFromValidation(validation);
                    CurrentState = LicenseManagementState.BetaMigration;
                    Logger.Debug("License expired but claimable → BetaMigration (#497)");
                    return;
                }

                // Valid license → existing user
                if (validation.IsValid)
                {
                    // Server-reported tier and expiry take precedence; the stored values fill in
                    // when the server omits them.
                    var tier = validation.Tier ?? storedLicense.Tier;
                    HasLicense = true;
                    LicenseKey = MaskLicenseKey(storedLicense.LicenseKey);
                    LicenseId = storedLicense.LicenseId;
                    ValidationStatus = "Valid";
                    Tier = tier ?? "N/A";
                    ExpirationDate = validation.ExpiresAt ?? storedLicense.ExpiresAt;
                    Logger.Debug($"ExpirationDate set to: {(ExpirationDate?.ToString() ?? "NULL")}");
                    Logger.Debug($"ExpirationDisplayText: {ExpirationDisplayText}");
                    UpdateClaimEmailFromValidation(validation);
                    // A valid license that is already claimed by an account goes to the account
                    // page; an unclaimed one offers to connect the current file.
                    CurrentState = validation.Claimed ? LicenseManagementState.AccountInfo : LicenseManagementState.LinkFile;
                    Logger.Debug($"License validated (tier: {tier}) → {CurrentState} (#482)");
                    return;
                }

                // Validation failed - check if server was reached
                if (!validation.ServerReached)
                {
                    // When the server is unreachable the license is kept as present but marked
                    // "Unconfirmed", and the stored tier and expiry are shown. The key is not
                    // re-masked on this path.
                    HasLicense = true;
                    LicenseId = storedLicense.LicenseId;
                    ValidationStatus = "Unconfirmed";
                    Tier = storedLicense.Tier ?? "N/A";
                    ExpirationDate = storedLicense.ExpiresAt;
                    ErrorMessage = validation.Message;
                    CurrentState = LicenseManagementState.ServerUnreachable;
                    Logger.Warning($"License server unreachable during status check: {validation.Message}");
                    return;
                }

                // Server reached but license rejected
                var expiredLicense = storedLicense;
                // The server answered and rejected the license: HasLicense is dropped, which also
                // disables the clear command, while the stored details stay visible.
                HasLicense = false;
                LicenseId = expiredLicense.LicenseId;
                ValidationStatus = "Invalid";
                Tier = expiredLicense.Tier ?? "N/A";
                ExpirationDate = expiredLicense.ExpiresAt;
                Logger.Debug($"ExpirationDate set to: {(ExpirationDate?.ToString() ?? "NULL")}");
                Logger.Debug($"ExpirationDisplayText: {ExpirationDisplayText}");
                // The server text is passed through NormalizeErrorMessage with a
                // validation-specific fallback.
                ErrorMessage = NormalizeErrorMessage(validation.Message, "License validation failed.");
                CurrentState = LicenseManagementState.InvalidLicense;
                Logger.Warning($"License validation failed: {validation.Message}");
            }
            catch (Exception ex)
            {
                // Any exception, whether from storage or validation, sends the user to the sign-in
                // page with a normalized message.
                Logger.Error($"Error checking license status: {ex.Message}");
                ErrorMessage = NormalizeErrorMessage(ex.Message, "Unable to check license status. Please try again.");
                CurrentState = LicenseManagementState.WelcomeSignIn;
            }
            finally
            {
                // Runs on every exit, including the early returns above.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Executes the primary button action based on current state.
        /// </summary>
        private async Task ExecuteButtonActionAsync()
        {
            // Loading has no case, so a click during loading does nothing; the button is disabled
            // in that state anyway.
            switch (CurrentState)
            {
                case LicenseManagementState.InvalidLicense:
                    // Go to sign-in page.
                    ErrorMessage = string.Empty;
                    // From an invalid license the button only switches pages; sign-in itself
                    // starts from the WelcomeSignIn button.
                    CurrentState = LicenseManagementState.WelcomeSignIn;
                    break;

                // Retry repeats the full stored-license check, which may land on any of its
                // states.
                case LicenseManagementState.ServerUnreachable:
                    // Retry: re-check stored license and connection
                    await CheckLicenseStatusAsync();
                    break;

                // Success, LinkFile and AccountSetupComplete all connect the current document.
                case LicenseManagementState.Success:
                    await ConnectFileAsync();
                    break;

                // Starts the claim flow, which may route to AccountInfo if an account is already
                // signed in.
                case LicenseManagementState.BetaMigration:
                    await StartAccountSetupAsync();
                    break;

                case LicenseManagementState.AccountSetupComplete:
                    await ConnectFileAsync();
                    break;

                case LicenseManagementState.WelcomeSignIn:
                    await StartKeylessSignInAsync(signUp: false);
                    break;

                case LicenseManagementState.AccountInfo:
                    // Opens the account management page in the default browser; the dialog state
                    // does not change.
                    OpenUrl(ConnectionSettings.GetManageAccountUrl());
                    break;

                case LicenseManagementState.LinkFile:
                    await ConnectFileAsync();
                    break;

                case LicenseManagementState.ContactSupport:
                    // Lets the owning view close the dialog.
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        /// <summary>
        /// Validates the current file against the license and starts a connection.
        /// Orchestrator handles AutoStart automatically when connection succeeds.
        /// </summary>
        private async Task ConnectFileAsync()
        {
            // Every failure path resets _isConnecting and re-enables the button. On success the
            // flag stays true, so the button remains disabled after LinkFileSucceeded.
            try
            {
                // Set before the first await so that a second click during the awaits below sees a
                // disabled button.
                _isConnecting = true;
                OnPropertyChanged(nameof(ButtonEnabled));
                (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                ErrorMessage = string.Empty;

                // An empty path means the document has never been saved, and a connection needs a
                // saved file.
                var currentFilePath = Rhino.RhinoDoc.ActiveDoc?.Path ?? string.Empty;

                if (string.IsNullOrEmpty(currentFilePath))
                {
                    ErrorMessage = "Please save the document before connecting.";
                    _isConnecting = false;
                    OnPropertyChanged(nameof(ButtonEnabled));
                    (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    return;
                }

                // The session user id comes from the first element of the identity tuple and is
                // passed into file validation.
                var documentGuid = FileIntegrityManager.GetExistingDocumentGUID(null);
                var identity = await MelratiaDependencyInjection.AccountManager.GetIdentityAsync();
                var sessionUserId = identity.Item1;

                var validationResult = await MelratiaDependencyInjection.FileIntegrityManager.ValidateFileForConnectionAsync(currentFilePath, documentGuid, sessionUserId);

                // A null result is treated the same as a reported validation error.
                if (validationResult == null || validationResult.ValidationError)
                {
                    ErrorMessage = "Error validating file. Please try again.";
                    _isConnecting = false;
                    OnPropertyChanged(nameof(ButtonEnabled));
                    (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    return;
                }

                // The cohort is read into a variable before StartConnectionAsync; the else
                // branches use it to choose the failure message.
                var connectionSettings = MelratiaDependencyInjection.Settings.GetDefaultConnectionSettings();
                var connectionMgr = MelratiaDependencyInjection.ConnectionManager;

                // Capture the account cohort before starting the connection; it decides
                // the failure message below.
                var cohortAtClickTime = await MelratiaDependencyInjection.AccountManager.GetCohortAsync();

                // Returns false for rejected connections; exceptions fall through to the catch
                // below.
                bool success = await connectionMgr.StartConnectionAsync(
                    connectionSettings,
                    validationResult);

                if (success)
                {
                    // AutoStart is turned on and saved only after a successful connection, before
                    // listeners are told about it.
                    MelratiaDependencyInjection.Settings.AutoStart = true;
                    MelratiaDependencyInjection.Settings.Save();
                    LinkFileSucceeded?.Invoke(this, EventArgs.Empty);

                    // One-time notice about account switching history. Fire-and-forget.
                    if (!MelratiaDependencyInjection.Settings.HasShownAccountSwitchHistoryNotice)
                    {
                        // The returned task is discarded, so the notice appears without blocking
                        // the connect path.
                        UI.Views.AccountSwitchHistoryNoticeDialog.ShowAsync();
                    }
                }
                else
                {
                    // A minimum-version rejection is checked first because it overrides both
                    // sign-in and license explanations; a missing version gets the generic
                    // wording.
                    var updateRequiredVersion = Core.Update.UpdateRequiredHandler.LastMinimumVersion;
                    if (Core.Update.UpdateRequiredHandler.IsUpdateRequired)
                    {
                        // Server enforces a minimum plugin version and rejected us.
                        ErrorMessage = string.IsNullOrEmpty(updateRequiredVersion)
                            ? "This plugin version is no longer accepted by the server.\nUpdate via the Package Manager — or contact support if you're already on the latest version."
                            : $"The server requires plugin version {updateRequiredVersion} or newer.\nUpdate via the Package Manager — or contact support if you're already on the latest version.";
                        _isConnecting = false;
                        OnPropertyChanged(nameof(ButtonEnabled));
                        (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    }
                    else if (cohortAtClickTime == AuthCohort.None)
                    {
                        // With no auth cohort, a stored account means its sign-in lapsed; with no
                        // stored account the failure is reported as a connection problem.
                        ErrorMessage = MelratiaDependencyInjection.AccountManager.HasStoredAccount()
                            ? "Your sign-in has expired.\nOpen Melratia to sign in again."
                            : "Could not connect to Melratia server.\nCheck your connection and try again.";
                        _isConnecting = false;
                        OnPropertyChanged(nameof(ButtonEnabled));
                        (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    }
                    else
                    {
                        // Tell an invalid license apart from a plain connection failure.
                        var validation = await MelratiaDependencyInjection.LicenseManager.ValidateLicenseAsync();
                        // Re-validating tells an invalid or expired license apart from a plain
                        // network failure; a valid result is reported as a connection problem.
                        ErrorMessage = validation.IsValid
                            ? "Could not connect to Melratia server.\nCheck your connection and try again."
                            : "License is invalid or expired.\nRun 'MelratiaLicense' to re-register.";

                        _isConnecting = false;
                        OnPropertyChanged(nameof(ButtonEnabled));
                        (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the user sees a fixed retry text.
                Logger.Error($"ConnectFileAsync error: {ex.Message}");
                ErrorMessage = "Unexpected error connecting. Please try again.";
                _isConnecting = false;
                OnPropertyChanged(nameof(ButtonEnabled));
                (ButtonActionCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// BetaMigration state: route to AccountInfo if an account is already signed in;
        /// otherwise run a browser sign-in session to claim the license and show
        /// AccountSetupComplete on success.
        /// </summary>
        private async Task StartAccountSetupAsync()
        {
            // Starting a new handoff cancels any earlier one, and the returned token belongs to
            // this call.
            var ct = ResetHandoffCts();
            ErrorMessage = string.Empty;

            // A signed-in token account makes the claim unnecessary, so the dialog shows
            // AccountInfo instead.
            if (await TryRouteToAccountInfoIfAlreadySignedInAsync())
            {
                return;
            }

            var storedLicense = await _licenseManager.GetStoredLicenseInfoAsync();
            var licenseKey = storedLicense?.LicenseKey;
            // Captured before switching to Loading so that a failed handoff can return to the
            // migration page.
            var previousState = CurrentState;

            IsValidatingStoredLicense = true;
            // Spinner text while the browser sign-in handoff is in flight.
            LoadingMessage = "Waiting for browser sign-in…";
            CurrentState = LicenseManagementState.Loading;

            bool skipClaimHandoff;
            try
            {
                // Only a cancellation of this call's token is swallowed; returning leaves the
                // state to whichever handoff replaced this one. Other exceptions propagate out of
                // this method.
                skipClaimHandoff = await ShouldSkipClaimHandoffAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }

            // A license already claimed elsewhere needs no browser claim: the local copy is
            // dropped and the user signs in with the account instead.
            if (skipClaimHandoff)
            {
                // Already claimed — no claim needed
                _licenseManager.ClearStoredLicense();
                CurrentState = LicenseManagementState.WelcomeSignIn;
                return;
            }

            // The claim link is requested for the loopback port chosen by the handoff; licenseKey
            // is null if the stored license vanished in the meantime.
            var result = await AccountAuthService.RunConnectHandoffAsync(
                port => AccountAuthService.GetClaimLinkAsync(licenseKey, port, ct),
                ct);

            // A newer handoff or Cleanup cancelled this one, so nothing is touched here.
            if (ct.IsCancellationRequested) return;

            if (!result.Success)
            {
                // The previously captured page, normally BetaMigration, is restored together with
                // the handoff's message.
                CurrentState = previousState;
                ErrorMessage = result.Message;
                return;
            }

            // The old license is no longer needed once claimed.
            _licenseManager.ClearStoredLicense();
            // A blank email from the handoff keeps the ClaimEmail already taken from validation.
            if (!string.IsNullOrWhiteSpace(result.Email))
            {
                ClaimEmail = result.Email;
            }
            CurrentState = LicenseManagementState.AccountSetupComplete;
        }

        /// <summary>
        /// Returns true only when a stored account has a plugin token. Any exception counts as not
        /// signed in, so the caller continues with the claim flow.
        /// </summary>
        private async Task<bool> TryRouteToAccountInfoIfAlreadySignedInAsync()
        {
            try
            {
                var account = await MelratiaDependencyInjection.AccountManager.GetStoredAccountAsync();
                // An account without a plugin token is not treated as signed in.
                if (account == null || string.IsNullOrEmpty(account.PluginToken)) return false;

                AccountEmail = account.Email;
                AccountPlanDisplay = FormatPlanDisplay(account);
                CurrentState = LicenseManagementState.AccountInfo;
                Logger.Debug("[LicenseVM] Token account already signed in → AccountInfo (#573 pre-claim guard)");
                // The acting-account label loads in the background; AccountInfo is shown without
                // waiting for it.
                _ = LoadActingAccountAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Validates with the handoff's token, so cancelling the handoff also cancels this check.
        /// </summary>
        private async Task<bool> ShouldSkipClaimHandoffAsync(CancellationToken ct)
        {
            var license = await _licenseManager.ValidateLicenseAsync(ct);
            return license.Claimed;
        }

        // Keyless sign-in: open the browser on the web app's device sign-in page (or the
        // sign-up page) via a loopback port, then connect the file on success.
        private async Task StartKeylessSignInAsync(bool signUp)
        {
            // Shares the handoff cancellation with the claim flow, so only one browser handoff is
            // live at a time.
            var ct = ResetHandoffCts();
            ErrorMessage = string.Empty;
            var previousState = CurrentState;

            // Same inline spinner UX as BetaMigration
            IsValidatingStoredLicense = true;
            // Reuses the Loading page with a browser-wait message, as the claim flow does.
            LoadingMessage = "Waiting for browser sign-in…";
            CurrentState = LicenseManagementState.Loading;

            var result = await AccountAuthService.RunConnectHandoffAsync(
                port =>
                {
                    // The trailing slash is trimmed so a base URL ending in "/" and one without
                    // both give ".../signin/device?port=<port>".
                    var url = $"{ConnectionSettings.GetWebAppUrl().TrimEnd('/')}/signin/device?port={port}";
                    // The sign-up variant only adds a screen hint; the rest of the handoff is the
                    // same.
                    if (signUp) url += "&screen_hint=sign-up";
                    // The URL is known locally, so it is returned as an already completed
                    // successful result.
                    return Task.FromResult(AccountAuthResult.Ok(url, null));
                },
                ct);

            // Superseded by a newer handoff or by Cleanup; the newer owner controls the state.
            if (ct.IsCancellationRequested) return;

            if (!result.Success)
            {
                // On failure the page the user came from is restored along with the handoff's
                // message.
                CurrentState = previousState;
                ErrorMessage = result.Message;
                return;
            }

            // Restore the previous page, then connect the file.
            CurrentState = previousState;
            // The previous page is restored before connecting, so connection errors appear on that
            // page with the button disabled while it runs.
            await ConnectFileAsync();
        }

        /// <summary>
        /// Starts the in-dialog sign-up (create account) handoff.
        /// </summary>
        public void BeginKeylessSignUp()
        {
            // Fire-and-forget; StartKeylessSignInAsync reports its outcome through CurrentState
            // and ErrorMessage.
            _ = StartKeylessSignInAsync(signUp: true);
        }

        /// <summary>
        /// Starts the keyless sign-in handoff.
        /// </summary>
        public void BeginSignInInstead()
        {
            // Same handoff as the WelcomeSignIn button, started from outside the button command.
            _ = StartKeylessSignInAsync(signUp: false);
        }

        /// <summary>
        /// Signs the stored account out, stopping a running connection first, and routes
        /// back to the welcome page. The stored license is not cleared here.
        /// </summary>
        public void BeginSignOut()
        {
            // Fire-and-forget; SignOutAsync catches its own exceptions.
            _ = SignOutAsync();
        }

        /// <summary>
        /// Stops the live connection first, then logs out, then resets the account fields and
        /// returns to the welcome page.
        /// </summary>
        private async Task SignOutAsync()
        {
            try
            {
                ErrorMessage = string.Empty;
                // Tear down a running session before clearing the credential that funds it.
                if (MelratiaDependencyInjection.ConnectionManager.IsConnected)
                {
                    // Runs only when a connection is active, so signing out while idle skips the
                    // stop call.
                    await MelratiaDependencyInjection.ConnectionManager.StopConnectionAsync(false, true);
                }
                // If logout throws, the account fields and state stay as they were and only the
                // error message changes.
                await MelratiaDependencyInjection.AccountManager.LogoutAsync();
                AccountEmail = string.Empty;
                AccountPlanDisplay = string.Empty;
                // Back to the welcome page, where the button starts a fresh sign-in.
                CurrentState = LicenseManagementState.WelcomeSignIn;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error signing out: {ex.Message}");
                // Surface the failure so the click doesn't look like a no-op
                ErrorMessage = "Could not sign out. Please try again.";
            }
        }

        /// <summary>
        /// Cancels the previous source before disposing it, so any handoff still holding the old
        /// token sees cancellation and drops its result.
        /// </summary>
        private CancellationToken ResetHandoffCts()
        {
            _handoffCts?.Cancel();
            _handoffCts?.Dispose();
            _handoffCts = new CancellationTokenSource();
            return _handoffCts.Token;
        }

        private void UpdateClaimEmailFromValidation(LicenseValidationResult validation)
        {
            // Blank emails and unchanged values are ignored, so a later validation without an
            // email keeps the previous one.
            if (!string.IsNullOrWhiteSpace(validation?.Email) && validation.Email != ClaimEmail)
            {
                ClaimEmail = validation.Email;
            }
        }

        /// <summary>
        /// Returns "—" when there is no account or the plan id is blank. Otherwise the first letter
        /// is upper-cased: "pro" gives "Pro", and "x" gives "X" because the slice after it is
        /// empty.
        /// </summary>
        private static string FormatPlanDisplay(StoredAccountInfo? account)
        {
            var planId = account?.PlanId;
            if (string.IsNullOrWhiteSpace(planId)) return "—";

            var label = char.ToUpperInvariant(planId[0]) + planId[1..];
            // Safe to dereference because a non-blank plan id implies a non-null account; without
            // a period end only the label is shown.
            if (!account!.CurrentPeriodEnd.HasValue) return label;

            // Invariant culture keeps month abbreviations the same whatever the machine locale.
            var rawDate = account.CurrentPeriodEnd.Value.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // A plan that ends at the period end or was granted shows "Through <date>"; a renewing
            // plan shows "Next billing: <date>".
            var isGranted = account.CancelAtPeriodEnd || account.Granted;
            return isGranted
                ? $"{label} (Through {rawDate})"
                : $"{label} (Next billing: {rawDate})";
        }

        /// <summary>
        /// The result is assigned after the await, which decides the thread on which
        /// ActingAccountDisplay changes.
        /// </summary>
        private async Task LoadActingAccountAsync()
        {
            var acting = await MelratiaDependencyInjection.AccountManager.TryGetActingAccountAsync();
            ActingAccountDisplay = FormatActingAccountDisplay(acting);
        }

        private static string FormatActingAccountDisplay(ActingAccountInfo? acting)
        {
            // Unknown types, and a null result, give an empty label so nothing is shown.
            if (acting == null) return string.Empty;
            // Type is compared case-insensitively; a team with a blank name is shown simply as
            // "Team".
            if (string.Equals(acting.Type, "team", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(acting.TeamName) ? "Team" : $"{acting.TeamName} (Team)";
            if (string.Equals(acting.Type, "individual", StringComparison.OrdinalIgnoreCase))
                return "Individual";
            return string.Empty;
        }

        /// <summary>
        /// An account claim completed (possibly from another app instance).
        /// Moves the dialog from BetaMigration or WelcomeSignIn to AccountSetupComplete.
        /// </summary>
        private void OnAccountClaimed(object? sender, string licenseId)
        {
            // Only the migration and welcome pages react; on any other page the event is ignored,
            // as is the license id passed with it.
            if (CurrentState == LicenseManagementState.BetaMigration ||
                CurrentState == LicenseManagementState.WelcomeSignIn)
            {
                CurrentState = LicenseManagementState.AccountSetupComplete;
            }
        }

        /// <summary>
        /// Unsubscribe from static account-auth events. Call when the dialog closes so
        /// the next window instance does not inherit stale handlers from this one.
        /// </summary>
        public void Cleanup()
        {
            // The event is static and keeps this instance reachable until the handler is removed.
            AccountAuthService.AccountClaimed -= OnAccountClaimed;
            // Cancelling the active handoff makes its continuation return without changing state
            // after the dialog is gone.
            _handoffCts?.Cancel();
            _handoffCts?.Dispose();
            _handoffCts = null;
        }

        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute is required for a URL to open in the default browser on .NET
                // Core and later.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure is only logged; the dialog state and ErrorMessage stay unchanged.
                Logger.Error($"Error opening URL: {ex.Message}");
            }
        }

        #endregion

        #region Legacy Methods (kept for Clear License functionality)

        /// <summary>
        /// Removes the stored license and resets the key, status and tier display. LicenseId,
        /// ExpirationDate and CurrentState are left as they are.
        /// </summary>
        private void OnClearLicense()
        {
            try
            {
                // If clearing throws, the display fields stay as they were and the raw exception
                // text is shown.
                _licenseManager.ClearStoredLicense();
                Logger.Info("License cleared");

                // Reset all displayed values
                LicenseKey = string.Empty;
                ValidationStatus = string.Empty;
                Tier = string.Empty;
                // Dropping HasLicense also disables the clear command through the HasLicense
                // setter.
                HasLicense = false;
                ErrorMessage = string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error clearing license: {ex.Message}");
                ErrorMessage = $"Error clearing license: {ex.Message}";
            }
        }

        /// <summary>
        /// Initializes the state machine on dialog open.
        /// Checks for a signed-in account first, then validates the stored license.
        /// </summary>
        private async Task InitializeLicenseStateAsync()
        {
            // Differs from CheckLicenseStatusAsync by checking for a token account first. The
            // invalid path shows the server message unnormalized, and the exception path does not
            // touch ErrorMessage.
            try
            {
                Logger.Debug("[LicenseVM] InitializeLicenseStateAsync started");

                // Token account first (skip license gates)
                var storedAccount = await MelratiaDependencyInjection.AccountManager.GetStoredAccountAsync();
                // A signed-in token account wins over any stored license, so no license validation
                // runs.
                if (storedAccount != null && !string.IsNullOrEmpty(storedAccount.PluginToken))
                {
                    AccountEmail = storedAccount.Email;
                    AccountPlanDisplay = FormatPlanDisplay(storedAccount);
                    CurrentState = LicenseManagementState.AccountInfo;
                    Logger.Debug("[LicenseVM] Token account signed in → AccountInfo");
                    _ = LoadActingAccountAsync();
                    return;
                }

                var storedLicense = await _licenseManager.GetStoredLicenseInfoAsync();
                Logger.Debug($"[LicenseVM] storedLicense is {(storedLicense == null ? "NULL" : "NOT NULL")}");

                // No stored license → cold start
                if (storedLicense == null)
                {
                    // The constructor already set Loading, so this replaces the spinner directly.
                    CurrentState = LicenseManagementState.WelcomeSignIn;
                    HasLicense = false;
                    Logger.Debug("[LicenseVM] No stored license found → Welcome (#482)");
                    return;
                }

                Logger.Debug($"[LicenseVM] License found - LicenseId: {storedLicense.LicenseId}, ExpiresAt: {storedLicense.ExpiresAt?.ToString() ?? "NULL"}");

                // Show the loading state while the stored license is checked against the server.
                IsValidatingStoredLicense = true;
                // Loading is restated here because the account lookup above may already have taken
                // time.
                LoadingMessage = GenericLoadingMessage;
                CurrentState = LicenseManagementState.Loading;
                IsLoading = true;

                // A single network validation decides between the four outcomes below.
                var validation = await _licenseManager.ValidateLicenseAsync();
                Logger.Debug($"[LicenseVM] Validation result: IsValid={validation.IsValid}");

                // Expired but claimable → BetaMigration page (#497)
                if (validation.ClaimableExpired)
                {
                    // Claimable expiry is checked first, mirroring the status check, so it is
                    // never reported as plain invalid.
                    HasLicense = true;
                    LicenseKey = MaskLicenseKey(storedLicense.LicenseKey);
                    LicenseId = storedLicense.LicenseId;
                    UpdateClaimEmailFromValidation(validation);
                    CurrentState = LicenseManagementState.BetaMigration;
                    Logger.Debug("License expired but claimable → BetaMigration on startup (#497)");
                }
                else if (validation.IsValid)
                {
                    // The server's tier and expiry take precedence over the stored copy, as in the
                    // status check.
                    var tier = validation.Tier ?? storedLicense.Tier;
                    HasLicense = true;
                    LicenseKey = MaskLicenseKey(storedLicense.LicenseKey);
                    LicenseId = storedLicense.LicenseId;
                    ValidationStatus = "Valid";
                    Tier = tier ?? "N/A";
                    ExpirationDate = validation.ExpiresAt ?? storedLicense.ExpiresAt;
                    Logger.Debug($"[Init] ExpirationDate set to: {(ExpirationDate?.ToString() ?? "NULL")}");
                    Logger.Debug($"[Init] storedLicense.ExpiresAt: {(storedLicense.ExpiresAt?.ToString() ?? "NULL")}");
                    UpdateClaimEmailFromValidation(validation);
                    // Claimed licenses open the account page; unclaimed ones offer to connect the
                    // current file.
                    CurrentState = validation.Claimed ? LicenseManagementState.AccountInfo : LicenseManagementState.LinkFile;
                    Logger.Debug($"License validated on startup (tier: {tier}) → {CurrentState} (#482)");
                }
                else if (!validation.ServerReached)
                {
                    // With the server unreachable, the stored details are shown as "Unconfirmed"
                    // and Retry re-runs the full status check.
                    HasLicense = true;
                    LicenseId = storedLicense.LicenseId;
                    ValidationStatus = "Unconfirmed";
                    Tier = storedLicense.Tier ?? "N/A";
                    ExpirationDate = storedLicense.ExpiresAt;
                    ErrorMessage = validation.Message;
                    CurrentState = LicenseManagementState.ServerUnreachable;
                    Logger.Warning($"License server unreachable on startup: {validation.Message}");
                }
                else
                {
                    // Rejected by the server: HasLicense is dropped while the stored details stay
                    // visible.
                    HasLicense = false;
                    LicenseId = storedLicense.LicenseId;
                    ValidationStatus = "Invalid";
                    Tier = storedLicense.Tier ?? "N/A";
                    ExpirationDate = storedLicense.ExpiresAt;
                    ErrorMessage = validation.Message;
                    CurrentState = LicenseManagementState.InvalidLicense;
                    Logger.Warning($"License validation failed on startup: {validation.Message}");
                }

                // Cleared after a state has been chosen on each validation outcome.
                IsLoading = false;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error initializing license state: {ex.Message}");
                // Any failure falls back to the welcome page so the user can still sign in.
                CurrentState = LicenseManagementState.WelcomeSignIn;
                HasLicense = false;
            }
        }

        /// <summary>
        /// Updates only the display fields and never CurrentState; the tier comes from storage
        /// rather than from the server.
        /// </summary>
        private async Task LoadLicenseStatusAsync()
        {
            try
            {
                IsLoading = true;
                var storedLicense = await _licenseManager.GetStoredLicenseInfoAsync();

                if (storedLicense != null)
                {
                    // Only IsValid is checked here, so a claimable-expired or unreachable result
                    // is reported as "Invalid".
                    var validation = await _licenseManager.ValidateLicenseAsync();

                    if (validation.IsValid)
                    {
                        HasLicense = true;
                        LicenseKey = MaskLicenseKey(storedLicense.LicenseKey);
                        ValidationStatus = "Valid";
                        Tier = storedLicense.Tier ?? "N/A";
                        Logger.Debug("License loaded and validated");
                    }
                    else
                    {
                        HasLicense = false;
                        ValidationStatus = "Invalid";
                        ErrorMessage = NormalizeErrorMessage(validation.Message, "License validation failed.");
                        Logger.Warning($"License validation failed: {validation.Message}");
                    }
                }
                else
                {
                    HasLicense = false;
                    ValidationStatus = "No License";
                    Logger.Debug("No stored license found");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error loading license status: {ex.Message}");
                HasLicense = false;
                ValidationStatus = "Error";
                // Exceptions are normalized with a load-specific fallback, and the finally block
                // clears IsLoading.
                ErrorMessage = NormalizeErrorMessage(ex.Message, "Unable to load license. Please try again.");
            }
            finally
            {
                IsLoading = false;
            }
        }

        #endregion

        #region Display Masking

        /// <summary>
        /// Masks license key for display purposes only (shows first 4 and last 4 characters)
        /// The actual license key is never modified
        /// </summary>
        private string MaskLicenseKey(string licenseKey)
        {
            // Null, empty and keys of 8 characters or fewer are returned unchanged, since masking
            // would hide nothing or too little; "ABCD1234" is shown as is.
            if (string.IsNullOrEmpty(licenseKey) || licenseKey.Length <= 8)
                return licenseKey;

            // Keeps 4 characters at each end with a fixed 4-star middle whatever the length: a
            // 20-character key shows as 12 characters.
            return licenseKey.Substring(0, 4) + "****" + licenseKey.Substring(licenseKey.Length - 4);
        }


        #endregion
    }
}
