using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.Views;

namespace evvoVel.ViewModels
{
    /// <summary>
    /// 账号中心视图模型：统一管理登录、账户资料、密码和许可证显示状态。
    /// </summary>
    public sealed class AccountCenterViewModel : ViewModelBase
    {
        private readonly IAccountService _accountService;
        private readonly IRememberedLoginService _rememberedLoginService;
        private readonly IAccountAvatarService _avatarService;
        /// <summary>
        /// Called on every request instead of being read once, so each call uses whatever server
        /// address the host reports at that moment.
        /// </summary>
        private readonly Func<string> _serverUrlProvider;
        /// <summary>
        /// Told about every session this model applies or drops (ApplySession, LogoutAsync,
        /// ForceLogoutAsync). UpdateSession does not call it, because there the host is already the
        /// one supplying the session.
        /// </summary>
        private readonly Action<AccountSession?> _sessionChanged;
        private readonly Action _closeAction;
        /// <summary>
        /// Takes the trimmed activation code and returns a success flag with a message.
        /// ActivateLicenseAsync shows that message, or a fallback text when it is blank.
        /// </summary>
        private readonly Func<string, Task<(bool Success, string Message)>> _activateLicenseAsync;
        private readonly Action _upgradeAction;
        /// <summary>
        /// Returns the bound device list together with an activation code. It is called when device
        /// management opens and again after each successful unbind.
        /// </summary>
        private readonly Func<Task<LicenseDeviceListResponse>> _loadLicenseDevicesAsync;
        /// <summary>
        /// Arguments are the device's LicenseId, its BindingId and whether it is the current
        /// machine, taken in that order from the LicenseDeviceInfo being unbound.
        /// </summary>
        private readonly Func<string, string, bool, Task<(bool Success, string Message)>> _unbindLicenseDeviceAsync;
        private readonly Action _supportAction;
        private readonly Action<AccountSession>? _registrationSucceeded;
        /// <summary>
        /// These four optional hooks are replaced by defaults in the constructor when not supplied:
        /// the prompt is always allowed, marking does nothing, the known code is empty and saving
        /// does nothing.
        /// </summary>
        private readonly Func<bool> _shouldShowAutomaticUpdatePrompt;
        private readonly Action _markAutomaticUpdatePromptShown;
        private readonly Func<string> _getKnownActivationCode;
        private readonly Action<string> _saveKnownActivationCode;
        private AccountSession? _session;
        /// <summary>
        /// Replaced whole by UpdateLicense. After a successful device load its DeviceCount is also
        /// overwritten in place, and the device-count properties are then raised by hand.
        /// </summary>
        private LicenseInfo _licenseInfo;
        /// <summary>
        /// Holds one of "login", "register", "reset", "profile", "license", "software" or
        /// "tickets", compared by exact string in the Is…Selected properties.
        /// </summary>
        private string _selectedSection;
        private string _loginIdentifier = string.Empty;
        private string _loginPassword = string.Empty;
        private string _resetEmail = string.Empty;
        private string _resetCode = string.Empty;
        private string _resetPassword = string.Empty;
        private string _resetPasswordConfirm = string.Empty;
        private string _registerUserName = string.Empty;
        private string _registerEmail = string.Empty;
        private string _registerEmailVerificationCode = string.Empty;
        private string _registerPhone = string.Empty;
        private string _registerPassword = string.Empty;
        private string _registerPasswordConfirm = string.Empty;
        private string _registerInvitationCode = string.Empty;
        private string _profileUserName = string.Empty;
        private string _profileEmail = string.Empty;
        private string _profilePhone = string.Empty;
        private string _currentPassword = string.Empty;
        private string _newPassword = string.Empty;
        private string _newPasswordConfirm = string.Empty;
        private string _activationCode = string.Empty;
        private string _statusMessage = string.Empty;
        private bool _isBusy;
        private bool _isLoginPasswordVisible;
        private bool _isRegisterPasswordVisible;
        private bool _hasAcceptedRegistrationTerms;
        /// <summary>
        /// Starts true, so a successful login or registration saves the credentials unless the user
        /// turns the option off first.
        /// </summary>
        private bool _rememberLoginSevenDays = true;
        /// <summary>
        /// True only while ApplyLaunchInvitationCode assigns the code. It stops the
        /// RegisterInvitationCode setter from clearing the auto-filled flag that was just set.
        /// </summary>
        private bool _isApplyingLaunchInvitationCode;
        private bool _isInvitationCodeAutoFilled;
        /// <summary>
        /// Takes the values "idle", "checking", "valid" and "invalid". CanRegister accepts a
        /// non-empty invitation code only in "valid".
        /// </summary>
        private string _invitationValidationState = "idle";
        private string _invitationValidationMessage = "支持推广链接自动带入、手动填写并关联推广服务商";
        private string _invitationCodeSourceText = "支持推广链接自动带入";
        /// <summary>
        /// Incremented by each validation run. A run whose captured number no longer matches was
        /// overtaken by newer input and discards its result.
        /// </summary>
        private int _invitationValidationVersion;
        private bool _isCurrentPasswordVisible;
        private bool _isNewPasswordVisible;
        private bool _isNewPasswordConfirmVisible;
        private bool _isAvatarDialogOpen;
        /// <summary>
        /// Set by RestoreDefaultAvatarPreview so SaveAvatar calls RestoreAssignedDefault instead of
        /// UseDefaultAvatar. Every other avatar action clears it.
        /// </summary>
        private bool _isRestoringDefaultAvatar;
        private string _avatarImageSource = "pack://application:,,,/Resources/Avatars/default-avatar-01.png";
        private string _avatarDialogPreviewSource = "pack://application:,,,/Resources/Avatars/default-avatar-01.png";
        /// <summary>
        /// Pending choices made in the avatar dialog. They are written to the avatar service only
        /// by SaveAvatar, and a non-empty custom path wins over the key.
        /// </summary>
        private string _pendingAvatarKey = string.Empty;
        private string _pendingCustomAvatarPath = string.Empty;
        private bool _isDeviceManagementOpen;
        private bool _isDeviceUnbindConfirmationOpen;
        private bool _isDeviceOperationBusy;
        private bool _isStatusError;
        private bool _isStatusSuccess;
        private string _deviceStatusMessage = string.Empty;
        private string _deviceActivationCode = string.Empty;
        /// <summary>
        /// The device shown in the unbind confirmation. ConfirmUnbindDeviceAsync copies it to a
        /// local before the property is cleared.
        /// </summary>
        private LicenseDeviceInfo? _pendingUnbindDevice;
        private SoftwareUpdateManifest? _availableUpdate;
        /// <summary>
        /// Keeps the whole check result, not just the manifest, so OpenUpdateDownload can show the
        /// same dialog again without another request.
        /// </summary>
        private SoftwareUpdateCheckResult? _availableUpdateResult;
        /// <summary>
        /// Guards CheckForUpdatesAsync against overlapping runs, and is read by the
        /// CheckForUpdatesCommand predicate.
        /// </summary>
        private bool _isCheckingForUpdates;
        /// <summary>
        /// Limits the automatic update prompt to once per instance, on top of the host's
        /// _shouldShowAutomaticUpdatePrompt check.
        /// </summary>
        private bool _hasShownAutomaticUpdatePrompt;
        private SupportTicket? _selectedSupportTicket;
        private bool _isTicketBusy;
        private bool _isSubmittingTicket;
        private string _ticketSubject = string.Empty;
        private string _ticketDescription = string.Empty;
        private string _ticketReply = string.Empty;
        private string _ticketCategory = "其他";
        private string _ticketPriority = "NORMAL";
        /// <summary>
        /// File picked before a ticket exists. CreateSupportTicketAsync uploads it once the new
        /// ticket has an id, then clears it.
        /// </summary>
        private string _pendingTicketAttachmentPath = string.Empty;

        /// <summary>
        /// Only the last five parameters are optional. Field assignment comes first because
        /// LoadProfileFields, RefreshAvatarState and the IsLoggedIn read on the section line all
        /// depend on _session and the services.
        /// </summary>
        public AccountCenterViewModel(
            IAccountService accountService,
            IRememberedLoginService rememberedLoginService,
            IAccountAvatarService avatarService,
            Func<string> serverUrlProvider,
            AccountSession? initialSession,
            LicenseInfo licenseInfo,
            Action<AccountSession?> sessionChanged,
            Action closeAction,
            Func<string, Task<(bool Success, string Message)>> activateLicenseAsync,
            Action upgradeAction,
            Func<Task<LicenseDeviceListResponse>> loadLicenseDevicesAsync,
            Func<string, string, bool, Task<(bool Success, string Message)>> unbindLicenseDeviceAsync,
            Action supportAction,
            Action<AccountSession>? registrationSucceeded = null,
            Func<bool>? shouldShowAutomaticUpdatePrompt = null,
            Action? markAutomaticUpdatePromptShown = null,
            Func<string>? getKnownActivationCode = null,
            Action<string>? saveKnownActivationCode = null)
        {
            _accountService = accountService;
            _rememberedLoginService = rememberedLoginService;
            _avatarService = avatarService;
            _serverUrlProvider = serverUrlProvider;
            _session = initialSession;
            _licenseInfo = licenseInfo;
            _sessionChanged = sessionChanged;
            _closeAction = closeAction;
            _activateLicenseAsync = activateLicenseAsync;
            _upgradeAction = upgradeAction;
            _loadLicenseDevicesAsync = loadLicenseDevicesAsync;
            _unbindLicenseDeviceAsync = unbindLicenseDeviceAsync;
            _supportAction = supportAction;
            _registrationSucceeded = registrationSucceeded;
            _shouldShowAutomaticUpdatePrompt = shouldShowAutomaticUpdatePrompt ?? (() => true);
            _markAutomaticUpdatePromptShown = markAutomaticUpdatePromptShown ?? (() => { });
            _getKnownActivationCode = getKnownActivationCode ?? (() => string.Empty);
            _saveKnownActivationCode = saveKnownActivationCode ?? (_ => { });
            // The first section depends on whether the initial session is still valid right now,
            // not merely non-null.
            _selectedSection = IsLoggedIn ? "profile" : "login";
            // Builds one option per default avatar key the service reports, pairing each key with
            // its image source. SetSelectedAvatarOption later marks one of them through
            // IsSelected.
            AvatarOptions = new ObservableCollection<AccountAvatarOption>(
                _avatarService.DefaultAvatarKeys.Select(key => new AccountAvatarOption(key, _avatarService.GetDefaultAvatarSource(key))));
            LicenseDevices = new ObservableCollection<LicenseDeviceInfo>();
            SupportTickets = new ObservableCollection<SupportTicketSummary>();
            TicketCategories = new ObservableCollection<string>(new[] { "软件系统", "场景导入", "场景需求", "建议反馈", "其他" });
            TicketPriorities = new ObservableCollection<string>(new[] { "LOW", "NORMAL", "HIGH", "URGENT" });

            // Runs before the commands exist. The setters called here still raise
            // InvalidateRequerySuggested, which is harmless with no commands bound yet.
            LoadProfileFields();
            RefreshAvatarState();
            // Writes the login backing fields directly, so no change notifications fire. The view
            // picks the values up when it first binds.
            LoadRememberedLogin();

            SelectSectionCommand = new RelayCommand(p => SelectSection(p));
            ToggleLoginPasswordVisibilityCommand = new RelayCommand(_ => IsLoginPasswordVisible = !IsLoginPasswordVisible);
            ToggleRegisterPasswordVisibilityCommand = new RelayCommand(_ => IsRegisterPasswordVisible = !IsRegisterPasswordVisible);
            ToggleCurrentPasswordVisibilityCommand = new RelayCommand(_ => IsCurrentPasswordVisible = !IsCurrentPasswordVisible);
            ToggleNewPasswordVisibilityCommand = new RelayCommand(_ => IsNewPasswordVisible = !IsNewPasswordVisible);
            ToggleNewPasswordConfirmVisibilityCommand = new RelayCommand(_ => IsNewPasswordConfirmVisible = !IsNewPasswordConfirmVisible);
            // Async lambdas make these commands fire-and-forget. Re-entry is held off only by the
            // CanExecute predicates, which check the busy flags.
            LoginCommand = new RelayCommand(async _ => await LoginAsync(), _ => CanLogin);
            RequestPasswordResetCodeCommand = new RelayCommand(async _ => await RequestPasswordResetCodeAsync(), _ => CanRequestPasswordResetCode);
            RequestRegistrationEmailCodeCommand = new RelayCommand(async _ => await RequestRegistrationEmailCodeAsync(), _ => CanRequestRegistrationEmailCode);
            ResetPasswordCommand = new RelayCommand(async _ => await ResetPasswordAsync(), _ => CanResetPassword);
            RegisterCommand = new RelayCommand(async _ => await RegisterAsync(), _ => CanRegister);
            SaveProfileCommand = new RelayCommand(async _ => await SaveProfileAsync(), _ => CanSaveProfile);
            ChangePasswordCommand = new RelayCommand(async _ => await ChangePasswordAsync(), _ => CanChangePassword);
            SaveAccountChangesCommand = new RelayCommand(async _ => await SaveAccountChangesAsync(), _ => IsLoggedIn && !IsBusy);
            OpenAvatarDialogCommand = new RelayCommand(_ => OpenAvatarDialog(), _ => IsLoggedIn);
            // Receives the option through the command parameter. The predicate disables the
            // command when the parameter is not an AccountAvatarOption.
            SelectDefaultAvatarCommand = new RelayCommand(SelectDefaultAvatar, parameter => parameter is AccountAvatarOption);
            ChooseAvatarFileCommand = new RelayCommand(_ => ChooseAvatarFile(), _ => IsLoggedIn);
            RestoreDefaultAvatarCommand = new RelayCommand(_ => RestoreDefaultAvatarPreview(), _ => IsLoggedIn);
            CancelAvatarCommand = new RelayCommand(_ => CancelAvatarDialog());
            SaveAvatarCommand = new RelayCommand(_ => SaveAvatar(), _ => IsLoggedIn && !IsBusy);
            // AccountIdText returns "-" when logged out, so the second test is for a session whose
            // account id is itself "-".
            CopyAccountIdCommand = new RelayCommand(_ => CopyAccountId(), _ => IsLoggedIn && AccountIdText != "-");
            CopyActivationAccountCommand = new RelayCommand(_ => CopyActivationAccount(), _ => IsLoggedIn && ActivationAccountText != "-");
            CopyDeviceActivationCodeCommand = new RelayCommand(_ => CopyDeviceActivationCode(), _ => !string.IsNullOrWhiteSpace(DeviceActivationCode));
            ManageLoginDevicesCommand = new RelayCommand(async _ => await OpenDeviceManagementAsync(), _ => IsLoggedIn);
            LogoutCommand = new RelayCommand(async _ => await LogoutAsync(), _ => IsLoggedIn && !IsBusy);
            ActivateLicenseCommand = new RelayCommand(async _ => await ActivateLicenseAsync(), _ => IsLoggedIn && !IsBusy);
            UpgradeCommand = new RelayCommand(_ => _upgradeAction());
            CloseDeviceManagementCommand = new RelayCommand(_ => CloseDeviceManagement());
            // Per-item command. Rows whose device reports CanUnbind as false, or any row while a
            // device operation runs, get a disabled button.
            RequestUnbindDeviceCommand = new RelayCommand(RequestUnbindDevice, parameter => parameter is LicenseDeviceInfo device && device.CanUnbind && !IsDeviceOperationBusy);
            CancelUnbindDeviceCommand = new RelayCommand(_ => CancelUnbindDevice());
            ConfirmUnbindDeviceCommand = new RelayCommand(async _ => await ConfirmUnbindDeviceAsync(), _ => PendingUnbindDevice is not null && !IsDeviceOperationBusy);
            ContactSupportCommand = new RelayCommand(_ => _supportAction());
            OpenSupportTicketsCommand = new RelayCommand(async _ => await OpenSupportTicketsAsync(), _ => IsLoggedIn && !IsTicketBusy);
            SelectSupportTicketCommand = new RelayCommand(parameter => SelectSupportTicket(parameter as SupportTicketSummary), _ => IsLoggedIn && !IsTicketBusy);
            DeleteSupportTicketCommand = new RelayCommand(async parameter => await DeleteSupportTicketAsync(parameter as SupportTicketSummary), parameter => IsLoggedIn && !IsTicketBusy && parameter is SupportTicketSummary);
            CreateSupportTicketCommand = new RelayCommand(async _ => await CreateSupportTicketAsync(), _ => IsLoggedIn && !IsTicketBusy && CanCreateSupportTicket);
            ChooseSupportTicketAttachmentCommand = new RelayCommand(_ => ChooseSupportTicketAttachment(), _ => IsLoggedIn && !IsTicketBusy);
            ReplySupportTicketCommand = new RelayCommand(async _ => await ReplySupportTicketAsync(), _ => IsLoggedIn && !IsTicketBusy && SelectedSupportTicket is not null && !string.IsNullOrWhiteSpace(TicketReply));
            // Closing is offered only while the selected ticket's Status is not "CLOSED", compared
            // without regard to case.
            CloseSupportTicketCommand = new RelayCommand(async _ => await CloseSupportTicketAsync(), _ => IsLoggedIn && !IsTicketBusy && SelectedSupportTicket is not null && !string.Equals(SelectedSupportTicket.Status, "CLOSED", StringComparison.OrdinalIgnoreCase));
            UploadSupportTicketAttachmentCommand = new RelayCommand(async _ => await UploadSupportTicketAttachmentAsync(), _ => IsLoggedIn && !IsTicketBusy && SelectedSupportTicket is not null);
            // Passing false makes this a manual check, which shows progress and "up to date"
            // messages that the automatic check leaves out.
            CheckForUpdatesCommand = new RelayCommand(async _ => await CheckForUpdatesAsync(false), _ => !_isCheckingForUpdates);
            OpenUpdateDownloadCommand = new RelayCommand(_ => OpenUpdateDownload(), _ => AvailableUpdate is not null);
            CloseCommand = new RelayCommand(_ => _closeAction());

            // Runs after the commands are built, so the section switch to "register" happens on a
            // fully built model. The update check is not awaited, and its eight-second delay keeps
            // it off the construction path.
            ApplyLaunchInvitationCode();
            _ = ScheduleAutomaticUpdateCheckAsync();
        }

        /// <summary>
        /// Checked against the clock on each read. A session that expires while the window is open
        /// changes this value without raising PropertyChanged until something calls
        /// RaiseAccountStateChanged.
        /// </summary>
        public bool IsLoggedIn => _session?.IsValid(DateTime.UtcNow) == true;

        public bool IsLoggedOut => !IsLoggedIn;

        public ObservableCollection<AccountAvatarOption> AvatarOptions { get; }

        public ObservableCollection<LicenseDeviceInfo> LicenseDevices { get; }

        public ObservableCollection<SupportTicketSummary> SupportTickets { get; }

        public ObservableCollection<string> TicketCategories { get; }

        public ObservableCollection<string> TicketPriorities { get; }

        /// <summary>
        /// Each section flag is a plain string compare against SelectedSection, and the
        /// SelectedSection setter raises all seven whenever the value changes.
        /// </summary>
        public bool IsLoginSelected => SelectedSection == "login";

        public bool IsRegisterSelected => SelectedSection == "register";

        public bool IsResetPasswordSelected => SelectedSection == "reset";

        public bool IsProfileSelected => SelectedSection == "profile";

        public bool IsLicenseSelected => SelectedSection == "license";

        public bool IsSoftwareSelected => SelectedSection == "software";

        public bool IsTicketsSelected => SelectedSection == "tickets";

        public string SelectedSection
        {
            get => _selectedSection;
            // Any real section change wipes StatusMessage. Methods that switch sections and then
            // report a result must therefore set the message after the switch.
            private set
            {
                if (SetProperty(ref _selectedSection, value))
                {
                    OnPropertyChanged(nameof(IsLoginSelected));
                    OnPropertyChanged(nameof(IsRegisterSelected));
                    OnPropertyChanged(nameof(IsResetPasswordSelected));
                    OnPropertyChanged(nameof(IsProfileSelected));
                    OnPropertyChanged(nameof(IsLicenseSelected));
                    OnPropertyChanged(nameof(IsSoftwareSelected));
                    OnPropertyChanged(nameof(IsTicketsSelected));
                    StatusMessage = string.Empty;
                }
            }
        }

        /// <summary>
        /// Changing the ticket re-evaluates the reply, close and upload commands, which all require
        /// a selected ticket.
        /// </summary>
        public SupportTicket? SelectedSupportTicket
        {
            get => _selectedSupportTicket;
            private set
            {
                if (SetProperty(ref _selectedSupportTicket, value))
                {
                    OnPropertyChanged(nameof(HasSelectedSupportTicket));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool HasSelectedSupportTicket => SelectedSupportTicket is not null;

        public string TicketSubject
        {
            get => _ticketSubject;
            set
            {
                if (SetProperty(ref _ticketSubject, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string TicketDescription
        {
            get => _ticketDescription;
            set
            {
                if (SetProperty(ref _ticketDescription, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string TicketReply
        {
            get => _ticketReply;
            set
            {
                if (SetProperty(ref _ticketReply, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string TicketCategory
        {
            get => _ticketCategory;
            set => SetProperty(ref _ticketCategory, value);
        }

        public string TicketPriority
        {
            get => _ticketPriority;
            set => SetProperty(ref _ticketPriority, value);
        }

        public bool IsTicketBusy
        {
            get => _isTicketBusy;
            private set
            {
                if (SetProperty(ref _isTicketBusy, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsSubmittingTicket
        {
            get => _isSubmittingTicket;
            private set
            {
                if (SetProperty(ref _isSubmittingTicket, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Lengths are measured after trimming. For example, a subject of "  Bug  " counts as 3 and
        /// blocks creation, and a description needs 10 to 12000 trimmed characters.
        /// </summary>
        public bool CanCreateSupportTicket =>
            TicketSubject.Trim().Length is >= 4 and <= 120 &&
            TicketDescription.Trim().Length is >= 10 and <= 12000;

        /// <summary>
        /// Shows only the file name of the pending attachment. It is raised by hand wherever the
        /// path field changes, because the field has no setter.
        /// </summary>
        public string PendingTicketAttachmentName => string.IsNullOrWhiteSpace(_pendingTicketAttachmentPath)
            ? string.Empty
            : Path.GetFileName(_pendingTicketAttachmentPath);

        public string LoginIdentifier
        {
            get => _loginIdentifier;
            set
            {
                if (SetProperty(ref _loginIdentifier, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string LoginPassword
        {
            get => _loginPassword;
            set
            {
                if (SetProperty(ref _loginPassword, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsLoginPasswordVisible
        {
            get => _isLoginPasswordVisible;
            set => SetProperty(ref _isLoginPasswordVisible, value);
        }

        /// <summary>
        /// Turning the option off deletes any stored credentials at once, while turning it on
        /// stores nothing until the next successful login or registration.
        /// </summary>
        public bool RememberLoginSevenDays
        {
            get => _rememberLoginSevenDays;
            set
            {
                if (SetProperty(ref _rememberLoginSevenDays, value) && !value)
                {
                    TryClearRememberedLogin();
                }
            }
        }

        public bool IsRegisterPasswordVisible
        {
            get => _isRegisterPasswordVisible;
            set => SetProperty(ref _isRegisterPasswordVisible, value);
        }

        public bool IsCurrentPasswordVisible
        {
            get => _isCurrentPasswordVisible;
            set => SetProperty(ref _isCurrentPasswordVisible, value);
        }

        public bool IsNewPasswordVisible
        {
            get => _isNewPasswordVisible;
            set => SetProperty(ref _isNewPasswordVisible, value);
        }

        public bool IsNewPasswordConfirmVisible
        {
            get => _isNewPasswordConfirmVisible;
            set => SetProperty(ref _isNewPasswordConfirmVisible, value);
        }

        public bool HasAcceptedRegistrationTerms
        {
            get => _hasAcceptedRegistrationTerms;
            set
            {
                if (SetProperty(ref _hasAcceptedRegistrationTerms, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ResetEmail
        {
            get => _resetEmail;
            set
            {
                if (SetProperty(ref _resetEmail, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ResetCode
        {
            get => _resetCode;
            set
            {
                if (SetProperty(ref _resetCode, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ResetPassword
        {
            get => _resetPassword;
            set
            {
                if (SetProperty(ref _resetPassword, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ResetPasswordConfirm
        {
            get => _resetPasswordConfirm;
            set
            {
                if (SetProperty(ref _resetPasswordConfirm, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string RegisterUserName
        {
            get => _registerUserName;
            set
            {
                if (SetProperty(ref _registerUserName, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string RegisterEmail
        {
            get => _registerEmail;
            set
            {
                if (SetProperty(ref _registerEmail, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string RegisterEmailVerificationCode
        {
            get => _registerEmailVerificationCode;
            set
            {
                // Keeps only the first six digits typed or pasted. For example, "12a3-4567"
                // becomes "123456", so CanRegister's length check of six also means six digits.
                var sanitized = new string((value ?? string.Empty).Where(char.IsDigit).Take(6).ToArray());
                if (SetProperty(ref _registerEmailVerificationCode, sanitized))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string RegisterPhone
        {
            get => _registerPhone;
            set
            {
                if (SetProperty(ref _registerPhone, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string RegisterPassword
        {
            get => _registerPassword;
            set
            {
                if (SetProperty(ref _registerPassword, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string RegisterPasswordConfirm
        {
            get => _registerPasswordConfirm;
            set
            {
                if (SetProperty(ref _registerPasswordConfirm, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string RegisterInvitationCode
        {
            get => _registerInvitationCode;
            set
            {
                // Only leading spaces are trimmed here. " ab12 " is stored as "AB12 ", and
                // validation trims the trailing space when it compares.
                var normalized = value?.TrimStart().ToUpperInvariant() ?? string.Empty;
                if (SetProperty(ref _registerInvitationCode, normalized))
                {
                    // Typing or pasting clears the auto-filled marker. The launch path sets
                    // _isApplyingLaunchInvitationCode so its own assignment keeps the marker.
                    if (!_isApplyingLaunchInvitationCode)
                    {
                        IsInvitationCodeAutoFilled = false;
                    }

                    // Starts a debounced validation on each change without awaiting it. Stale runs
                    // are dropped by the version counter in ValidateInvitationCodeAsync.
                    _ = ValidateInvitationCodeAsync(normalized);
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string InvitationValidationState
        {
            get => _invitationValidationState;
            private set => SetProperty(ref _invitationValidationState, value);
        }

        public string InvitationValidationMessage
        {
            get => _invitationValidationMessage;
            private set => SetProperty(ref _invitationValidationMessage, value);
        }

        public string InvitationCodeSourceText
        {
            get => _invitationCodeSourceText;
            private set => SetProperty(ref _invitationCodeSourceText, value);
        }

        public bool IsInvitationCodeAutoFilled
        {
            get => _isInvitationCodeAutoFilled;
            private set
            {
                if (SetProperty(ref _isInvitationCodeAutoFilled, value))
                {
                    // The source hint follows the auto-filled flag, so the user sees whether the
                    // code came from a promotion link or was typed.
                    InvitationCodeSourceText = value ? "推广链接已自动带入" : "支持推广链接自动带入";
                }
            }
        }

        public string ProfileUserName
        {
            get => _profileUserName;
            set
            {
                if (SetProperty(ref _profileUserName, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ProfileEmail
        {
            get => _profileEmail;
            set
            {
                if (SetProperty(ref _profileEmail, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ProfilePhone
        {
            get => _profilePhone;
            set
            {
                if (SetProperty(ref _profilePhone, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ActivationCode
        {
            get => _activationCode;
            set
            {
                if (SetProperty(ref _activationCode, value))
                {
                    // CanActivateLicense is raised directly as well as through requery, so
                    // bindings to the property itself refresh too.
                    OnPropertyChanged(nameof(CanActivateLicense));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string CurrentPassword
        {
            get => _currentPassword;
            set
            {
                if (SetProperty(ref _currentPassword, value))
                {
                    // These three password setters each raise CanChangePassword because the rule
                    // compares all of them. Editing any single one can flip the result.
                    OnPropertyChanged(nameof(CanChangePassword));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string NewPassword
        {
            get => _newPassword;
            set
            {
                if (SetProperty(ref _newPassword, value))
                {
                    OnPropertyChanged(nameof(CanChangePassword));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string NewPasswordConfirm
        {
            get => _newPasswordConfirm;
            set
            {
                if (SetProperty(ref _newPasswordConfirm, value))
                {
                    OnPropertyChanged(nameof(CanChangePassword));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsAvatarDialogOpen
        {
            get => _isAvatarDialogOpen;
            private set => SetProperty(ref _isAvatarDialogOpen, value);
        }

        public string AvatarImageSource
        {
            get => _avatarImageSource;
            private set => SetProperty(ref _avatarImageSource, value);
        }

        public string AvatarDialogPreviewSource
        {
            get => _avatarDialogPreviewSource;
            private set => SetProperty(ref _avatarDialogPreviewSource, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            // The private setter refreshes both busy button captions and forces every command
            // predicate to re-run, since most of them test IsBusy.
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(BusyButtonText));
                    OnPropertyChanged(nameof(ActivationButtonText));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string BusyButtonText => IsBusy ? "请稍候..." : "确认";

        public string ActivationButtonText => IsBusy ? "正在激活..." : "激活授权";

        public string AccountDisplayName => IsLoggedIn ? _session!.Account.UserName : "未登录";

        /// <summary>
        /// Shows the first character of the user name as a text avatar, falling back to "用" when
        /// logged out or when the name is blank.
        /// </summary>
        public string AccountAvatarText => string.IsNullOrWhiteSpace(AccountDisplayName) || AccountDisplayName == "未登录"
            ? "用"
            : AccountDisplayName[..1];

        /// <summary>
        /// Prefers the email and falls back to the phone. When both are blank the result is
        /// whatever the phone holds.
        /// </summary>
        public string AccountDisplayContact => IsLoggedIn
            ? (!string.IsNullOrWhiteSpace(_session!.Account.Email) ? _session.Account.Email : _session.Account.Phone)
            : "登录后管理账号与授权";

        public string AccountIdText => IsLoggedIn ? _session!.Account.AccountId : "-";

        public string CreatedAtText => IsLoggedIn ? _session!.Account.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd") : "-";

        public string LastLoginText => IsLoggedIn ? _session!.Account.LastLoginAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "-";

        public string LastLoginDetailText => IsLoggedIn ? $"上次登录：{LastLoginText}  |  设备：{Environment.MachineName}" : "-";

        /// <summary>
        /// Only "PRO" and "MONTHLY", compared after upper-casing, get their own label. Every other
        /// plan value shows the trial label.
        /// </summary>
        public string PlanDisplayName => _licenseInfo.Plan.ToUpperInvariant() switch
        {
            "PRO" => "专业版",
            "MONTHLY" => "月付版",
            _ => "体验版"
        };

        public string LicensePlanTitle => _licenseInfo.Plan.ToUpperInvariant() switch
        {
            "PRO" => "专业版  PRO",
            "MONTHLY" => "月付版",
            _ => "体验版"
        };

        /// <summary>
        /// The paid set is wider than the labels above and also includes "PROFESSIONAL" and
        /// "YEARLY". The tier flags below are built on this test.
        /// </summary>
        private bool IsPaidPlan =>
            _licenseInfo.Plan.ToUpperInvariant() is "PRO" or "PROFESSIONAL" or "MONTHLY" or "YEARLY";

        /// <summary>
        /// An inactive license counts as expired. DateTime.MinValue means the license has no expiry
        /// date, so only a real date at or before the current local time expires it.
        /// </summary>
        private bool IsExpiredPlan =>
            !_licenseInfo.IsActive ||
            (_licenseInfo.ExpireDate != DateTime.MinValue && _licenseInfo.ExpireDate <= DateTime.Now);

        /// <summary>
        /// Due when a paid, unexpired plan ends within 30 days. For example, an expiry 20 days away
        /// is due, and one 45 days away is not.
        /// </summary>
        private bool IsRenewalDue =>
            IsPaidPlan &&
            !IsExpiredPlan &&
            _licenseInfo.ExpireDate <= DateTime.Now.AddDays(30);

        public bool IsTrialPlan => !IsPaidPlan;

        public bool IsPaidLongTermPlan => IsPaidPlan && !IsExpiredPlan && !IsRenewalDue;

        public bool IsPaidRenewalDue => IsRenewalDue;

        public bool IsExpiredLicense => IsPaidPlan && IsExpiredPlan;

        /// <summary>
        /// Checked in order of trial, expired, renewal due and long-term paid, so exactly one
        /// caption applies for any license state.
        /// </summary>
        public string UpgradeButtonText => IsTrialPlan
            ? "检测到您有专业用户潜质，申请权益升级"
            : IsExpiredLicense
                ? "重新开通 · 专业模式已下班，请速速召回~"
                : IsPaidRenewalDue
                    ? "续费权益 · 别让创作中断呀~"
                    : "无需续费 · 持续开机营业啦~";

        public bool IsLicenseActive => _licenseInfo.IsActive;

        /// <summary>
        /// Flags a license the server reports as ACTIVE while this machine is not bound and the
        /// device action asks for binding or reports the device limit reached.
        /// </summary>
        public bool IsLicenseAttentionRequired =>
            string.Equals(_licenseInfo.ServerStatus, "ACTIVE", StringComparison.OrdinalIgnoreCase) &&
            !_licenseInfo.DeviceBound &&
            (_licenseInfo.DeviceAction.Equals("BIND_REQUIRED", StringComparison.OrdinalIgnoreCase) ||
             _licenseInfo.DeviceAction.Equals("DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase));

        public string AccountPlanBadgeText => _licenseInfo.Plan.ToUpperInvariant() switch
        {
            "PRO" => "专业版 Pro",
            "MONTHLY" => "月付版",
            _ => "体验版"
        };

        /// <summary>
        /// Device action messages take priority over the active or expired state. A BIND_REQUIRED
        /// license shows "当前设备未授权" even when IsActive is true.
        /// </summary>
        public string LicenseStatusText => _licenseInfo.DeviceAction.Equals("BIND_REQUIRED", StringComparison.OrdinalIgnoreCase)
            ? "当前设备未授权"
            : _licenseInfo.DeviceAction.Equals("DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase)
                ? "设备名额已满"
                : _licenseInfo.IsActive ? "已激活" : "已过期";

        public string LicenseExpireText =>
            _licenseInfo.ExpireDate == DateTime.MinValue ? "-" : _licenseInfo.ExpireDate.ToLocalTime().ToString("yyyy-MM-dd");

        /// <summary>
        /// Counts are clamped for display. A DeviceCount of -1 with MaxDevice 0 shows as "0 / 1".
        /// </summary>
        public string LicenseDeviceText => $"{Math.Max(0, _licenseInfo.DeviceCount)} / {Math.Max(1, _licenseInfo.MaxDevice)}";

        /// <summary>
        /// Rounds the remaining time up to whole days and never shows less than zero. An expiry 2.1
        /// days away shows 3 days, and a past date shows 0.
        /// </summary>
        public string LicenseRemainingDaysText =>
            _licenseInfo.ExpireDate == DateTime.MinValue
                ? "-"
                : $"{Math.Max(0, (int)Math.Ceiling((_licenseInfo.ExpireDate.ToLocalTime() - DateTime.Now).TotalDays))} 天";

        public string LicenseTypeText => _licenseInfo.Plan.ToUpperInvariant() switch
        {
            "PRO" => "年度授权",
            "MONTHLY" => "月度授权",
            _ => "体验版"
        };

        public string LicenseDeviceSummaryText => $"已授权设备 {Math.Max(0, _licenseInfo.DeviceCount)} / {Math.Max(1, _licenseInfo.MaxDevice)}";

        /// <summary>
        /// Uses the same clamped maximum as the display text, so a MaxDevice of 0 is treated as one
        /// slot.
        /// </summary>
        public bool HasReachedDeviceLimit => _licenseInfo.DeviceCount >= Math.Max(1, _licenseInfo.MaxDevice);

        public string DeviceLimitText => HasReachedDeviceLimit ? "已达到设备授权上限" : "仍可授权新设备";

        public bool IsDeviceManagementOpen
        {
            get => _isDeviceManagementOpen;
            private set => SetProperty(ref _isDeviceManagementOpen, value);
        }

        public bool IsDeviceUnbindConfirmationOpen
        {
            get => _isDeviceUnbindConfirmationOpen;
            private set => SetProperty(ref _isDeviceUnbindConfirmationOpen, value);
        }

        public bool IsDeviceOperationBusy
        {
            get => _isDeviceOperationBusy;
            private set
            {
                if (SetProperty(ref _isDeviceOperationBusy, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsStatusError
        {
            get => _isStatusError;
            private set => SetProperty(ref _isStatusError, value);
        }

        public bool IsStatusSuccess
        {
            get => _isStatusSuccess;
            private set => SetProperty(ref _isStatusSuccess, value);
        }

        public string DeviceStatusMessage
        {
            get => _deviceStatusMessage;
            private set => SetProperty(ref _deviceStatusMessage, value);
        }

        /// <summary>
        /// Picks the first non-blank of email, phone and user name, and otherwise returns the
        /// account id. The copy command is disabled when the result is "-".
        /// </summary>
        public string ActivationAccountText
        {
            get
            {
                if (!IsLoggedIn)
                {
                    return "-";
                }

                if (!string.IsNullOrWhiteSpace(_session!.Account.Email))
                {
                    return _session.Account.Email;
                }

                if (!string.IsNullOrWhiteSpace(_session.Account.Phone))
                {
                    return _session.Account.Phone;
                }

                if (!string.IsNullOrWhiteSpace(_session.Account.UserName))
                {
                    return _session.Account.UserName;
                }

                return _session.Account.AccountId;
            }
        }

        public string DeviceActivationCode
        {
            get => _deviceActivationCode;
            private set
            {
                if (SetProperty(ref _deviceActivationCode, value))
                {
                    OnPropertyChanged(nameof(DeviceActivationCodeDisplayText));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string DeviceActivationCodeDisplayText =>
            !string.IsNullOrWhiteSpace(DeviceActivationCode) ? DeviceActivationCode : "暂无激活码";

        /// <summary>
        /// A non-blank code from the server is shown and handed to the save hook. When the server
        /// sends none, the last known code from the host is shown instead.
        /// </summary>
        private void SetDeviceActivationCode(string? activationCode)
        {
            var normalized = activationCode?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                DeviceActivationCode = normalized;
                _saveKnownActivationCode(normalized);
                return;
            }

            DeviceActivationCode = _getKnownActivationCode().Trim();
        }

        public LicenseDeviceInfo? PendingUnbindDevice
        {
            get => _pendingUnbindDevice;
            private set
            {
                if (SetProperty(ref _pendingUnbindDevice, value))
                {
                    OnPropertyChanged(nameof(PendingUnbindDeviceName));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Falls back to "当前设备" while no device is pending.
        /// </summary>
        public string PendingUnbindDeviceName => PendingUnbindDevice?.DeviceName ?? "当前设备";

        public string SoftwareVersionText => (typeof(AccountCenterViewModel).Assembly.GetName().Version?.ToString() ?? "0.0.0.0") + (RuntimeEnvironment.IsCustomerR5Build ? " 客户兼容版 r5" : string.Empty);

        public SoftwareUpdateManifest? AvailableUpdate
        {
            get => _availableUpdate;
            private set
            {
                if (SetProperty(ref _availableUpdate, value))
                {
                    OnPropertyChanged(nameof(UpdateSummaryText));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Blank while no update is known. CheckForUpdatesAsync copies this text into StatusMessage
        /// when an update is found.
        /// </summary>
        public string UpdateSummaryText => AvailableUpdate is null
            ? string.Empty
            : "发现新版本 v" + AvailableUpdate.Version + "，可直接在线更新并安装。";

        /// <summary>
        /// The identifier only needs to be non-blank, while the password must be at least 8
        /// characters as typed, spaces included.
        /// </summary>
        public bool CanLogin => !IsBusy && !string.IsNullOrWhiteSpace(LoginIdentifier) && LoginPassword.Length >= 8;

        public bool CanRequestPasswordResetCode => !IsBusy && !string.IsNullOrWhiteSpace(ResetEmail);

        public bool CanRequestRegistrationEmailCode => !IsBusy && !string.IsNullOrWhiteSpace(RegisterEmail);

        /// <summary>
        /// The code is checked only for six characters after trimming, unlike the registration
        /// code, which the setter reduces to digits.
        /// </summary>
        public bool CanResetPassword =>
            !IsBusy &&
            !string.IsNullOrWhiteSpace(ResetEmail) &&
            ResetCode.Trim().Length == 6 &&
            ResetPassword.Length >= 8 &&
            ResetPassword == ResetPasswordConfirm;

        /// <summary>
        /// Registration needs the terms accepted, a user name of at least 2 characters after
        /// trimming, an email, a 6-digit code, a password of at least 8 equal to its confirmation,
        /// and an invitation code that is empty or validated.
        /// </summary>
        public bool CanRegister =>
            !IsBusy &&
            HasAcceptedRegistrationTerms &&
            RegisterUserName.Trim().Length >= 2 &&
            !string.IsNullOrWhiteSpace(RegisterEmail) &&
            RegisterEmailVerificationCode.Length == 6 &&
            RegisterPassword.Length >= 8 &&
            RegisterPassword == RegisterPasswordConfirm &&
            (string.IsNullOrWhiteSpace(RegisterInvitationCode) || InvitationValidationState == "valid");

        /// <summary>
        /// The user name needs at least 2 trimmed characters, and at least one of email or phone
        /// must be non-blank.
        /// </summary>
        public bool CanSaveProfile =>
            IsLoggedIn &&
            !IsBusy &&
            ProfileUserName.Trim().Length >= 2 &&
            (!string.IsNullOrWhiteSpace(ProfileEmail) || !string.IsNullOrWhiteSpace(ProfilePhone));

        public bool CanActivateLicense => IsLoggedIn && !IsBusy && !string.IsNullOrWhiteSpace(ActivationCode);

        /// <summary>
        /// All three fields are checked as typed, without trimming. A new password of 8 spaces
        /// passes if the confirmation matches it.
        /// </summary>
        public bool CanChangePassword =>
            IsLoggedIn &&
            !IsBusy &&
            CurrentPassword.Length >= 8 &&
            NewPassword.Length >= 8 &&
            NewPassword == NewPasswordConfirm;

        public System.Windows.Input.ICommand SelectSectionCommand { get; }

        public System.Windows.Input.ICommand ToggleLoginPasswordVisibilityCommand { get; }

        public System.Windows.Input.ICommand ToggleRegisterPasswordVisibilityCommand { get; }

        public System.Windows.Input.ICommand ToggleCurrentPasswordVisibilityCommand { get; }

        public System.Windows.Input.ICommand ToggleNewPasswordVisibilityCommand { get; }

        public System.Windows.Input.ICommand ToggleNewPasswordConfirmVisibilityCommand { get; }

        public System.Windows.Input.ICommand LoginCommand { get; }

        public System.Windows.Input.ICommand RequestPasswordResetCodeCommand { get; }

        public System.Windows.Input.ICommand RequestRegistrationEmailCodeCommand { get; }

        public System.Windows.Input.ICommand ResetPasswordCommand { get; }

        public System.Windows.Input.ICommand RegisterCommand { get; }

        public System.Windows.Input.ICommand SaveProfileCommand { get; }

        public System.Windows.Input.ICommand ChangePasswordCommand { get; }

        public System.Windows.Input.ICommand SaveAccountChangesCommand { get; }

        public System.Windows.Input.ICommand OpenAvatarDialogCommand { get; }

        public System.Windows.Input.ICommand SelectDefaultAvatarCommand { get; }

        public System.Windows.Input.ICommand ChooseAvatarFileCommand { get; }

        public System.Windows.Input.ICommand RestoreDefaultAvatarCommand { get; }

        public System.Windows.Input.ICommand CancelAvatarCommand { get; }

        public System.Windows.Input.ICommand SaveAvatarCommand { get; }

        public System.Windows.Input.ICommand CopyAccountIdCommand { get; }

        public System.Windows.Input.ICommand CopyActivationAccountCommand { get; }

        public System.Windows.Input.ICommand CopyDeviceActivationCodeCommand { get; }

        public System.Windows.Input.ICommand ManageLoginDevicesCommand { get; }

        public System.Windows.Input.ICommand LogoutCommand { get; }

        public System.Windows.Input.ICommand ActivateLicenseCommand { get; }

        public System.Windows.Input.ICommand UpgradeCommand { get; }

        public System.Windows.Input.ICommand CloseDeviceManagementCommand { get; }

        public System.Windows.Input.ICommand RequestUnbindDeviceCommand { get; }

        public System.Windows.Input.ICommand CancelUnbindDeviceCommand { get; }

        public System.Windows.Input.ICommand ConfirmUnbindDeviceCommand { get; }

        public System.Windows.Input.ICommand ContactSupportCommand { get; }

        public System.Windows.Input.ICommand OpenSupportTicketsCommand { get; }

        public System.Windows.Input.ICommand SelectSupportTicketCommand { get; }

        public System.Windows.Input.ICommand DeleteSupportTicketCommand { get; }

        public System.Windows.Input.ICommand CreateSupportTicketCommand { get; }

        public System.Windows.Input.ICommand ChooseSupportTicketAttachmentCommand { get; }

        public System.Windows.Input.ICommand ReplySupportTicketCommand { get; }

        public System.Windows.Input.ICommand CloseSupportTicketCommand { get; }

        public System.Windows.Input.ICommand UploadSupportTicketAttachmentCommand { get; }

        public System.Windows.Input.ICommand CheckForUpdatesCommand { get; }

        public System.Windows.Input.ICommand OpenUpdateDownloadCommand { get; }

        public System.Windows.Input.ICommand CloseCommand { get; }

        /// <summary>
        /// Loads the full ticket without awaiting it. A click while another ticket operation runs
        /// does nothing, because LoadSupportTicketAsync returns when IsTicketBusy is set.
        /// </summary>
        public void SelectSupportTicket(SupportTicketSummary? summary)
        {
            if (summary is null || !IsLoggedIn)
            {
                return;
            }

            _ = LoadSupportTicketAsync(summary.TicketId);
        }

        /// <summary>
        /// Switches to the ticket section before loading. Leaving the ticket section and coming
        /// back through SelectSection also reloads the list.
        /// </summary>
        private async Task OpenSupportTicketsAsync()
        {
            SelectedSection = "tickets";
            await LoadSupportTicketsAsync();
        }

        /// <summary>
        /// The list is cleared only after the service call returns, so a failed call leaves the
        /// previous entries on screen. The exception passes to the caller after finally resets the
        /// busy flag.
        /// </summary>
        private async Task LoadSupportTicketsAsync()
        {
            if (!IsLoggedIn || IsTicketBusy)
            {
                return;
            }

            IsTicketBusy = true;
            try
            {
                var tickets = await _accountService.ListSupportTicketsAsync(_serverUrlProvider(), _session!);
                SupportTickets.Clear();
                foreach (var ticket in tickets)
                {
                    SupportTickets.Add(ticket);
                }
            }
            finally
            {
                IsTicketBusy = false;
            }

            // The selected ticket is reloaded after finally has cleared IsTicketBusy, since
            // LoadSupportTicketAsync returns at once while the busy flag is set.
            if (SelectedSupportTicket is not null)
            {
                await LoadSupportTicketAsync(SelectedSupportTicket.TicketId);
            }
        }

        /// <summary>
        /// Replaces SelectedSupportTicket with the server copy, which refreshes the detail pane and
        /// re-enables the commands that depend on a selection.
        /// </summary>
        private async Task LoadSupportTicketAsync(string ticketId)
        {
            if (!IsLoggedIn || IsTicketBusy)
            {
                return;
            }

            IsTicketBusy = true;
            try
            {
                var ticket = await _accountService.GetSupportTicketAsync(_serverUrlProvider(), _session!, ticketId);
                SelectedSupportTicket = ticket;
            }
            finally
            {
                IsTicketBusy = false;
            }
        }

        /// <summary>
        /// The method exits at once when the form is invalid, a ticket operation runs or the user
        /// is logged out. The command predicate checks the same things, but the method is also
        /// guarded on its own.
        /// </summary>
        private async Task CreateSupportTicketAsync()
        {
            if (!CanCreateSupportTicket || IsTicketBusy || !IsLoggedIn)
            {
                return;
            }

            StatusMessage = "正在提交工单，请稍候...";
            IsTicketBusy = true;
            IsSubmittingTicket = true;
            SupportTicket? ticket = null;
            try
            {
                // Category and priority are sent as currently selected, with defaults "其他" and
                // "NORMAL" from the field initializers.
                ticket = await _accountService.CreateSupportTicketAsync(
                    _serverUrlProvider(), _session!, TicketSubject, TicketCategory, TicketPriority, TicketDescription);
                // A null result ends here with the failure text. The finally block still runs, and
                // because ticket stays null the list is not reloaded.
                if (ticket is null)
                {
                    StatusMessage = "工单提交失败：当前为本地测试账号，无法提交在线工单。";
                    return;
                }

                // The form is cleared only after the server accepts the ticket, so a failure keeps
                // the typed subject and description for another try.
                TicketSubject = string.Empty;
                TicketDescription = string.Empty;
                SelectedSupportTicket = ticket;
                // The attachment goes up only after creation because it needs the new ticket id.
                // An upload that returns null still counts the ticket as created and says so.
                if (!string.IsNullOrWhiteSpace(_pendingTicketAttachmentPath))
                {
                    var attachmentPath = _pendingTicketAttachmentPath;
                    var attachment = await _accountService.UploadSupportTicketAttachmentAsync(
                        _serverUrlProvider(), _session!, ticket.TicketId, attachmentPath);
                    _pendingTicketAttachmentPath = string.Empty;
                    OnPropertyChanged(nameof(PendingTicketAttachmentName));
                    StatusMessage = attachment is null
                        ? "工单已提交：" + ticket.TicketId + "，但附件上传失败，请在工单详情中重试。"
                        : "工单已提交：" + ticket.TicketId + "，附件已上传。";
                }
                else
                {
                    StatusMessage = "工单已提交：" + ticket.TicketId;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "工单提交失败：" + ex.Message;
            }
            finally
            {
                IsSubmittingTicket = false;
                IsTicketBusy = false;
            }

            // Reloads only after a successful create, once finally has cleared IsTicketBusy.
            // Called earlier, the reload would see the busy flag and return without doing
            // anything.
            if (ticket is not null)
            {
                await LoadSupportTicketsAsync();
            }
        }

        private void ChooseSupportTicketAttachment()
        {
            // The "所有文件" filter lets any file be picked, so the extension and size are checked
            // again below after the dialog closes.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择工单附件",
                Filter = "图片或 PDF|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp;*.pdf|所有文件|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var extension = System.IO.Path.GetExtension(dialog.FileName).ToLowerInvariant();
            var supported = new[] { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".pdf" };
            if (!supported.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                StatusMessage = "附件仅支持 PNG、JPG、WEBP、GIF、BMP 图片或 PDF 文件。";
                return;
            }

            var fileSize = new FileInfo(dialog.FileName).Length;
            // Accepts files from 1 byte up to exactly 10 MiB (10 × 1024 × 1024 = 10485760 bytes).
            // An empty file is rejected with the same message.
            if (fileSize <= 0 || fileSize > 10L * 1024 * 1024)
            {
                StatusMessage = "附件大小需在 10 MB 以内。";
                return;
            }

            _pendingTicketAttachmentPath = dialog.FileName;
            OnPropertyChanged(nameof(PendingTicketAttachmentName));
            StatusMessage = "附件已选择，提交工单后会自动上传。";
        }

        private async Task ReplySupportTicketAsync()
        {
            // The reply text is sent as typed, without trimming. The whitespace check only blocks
            // replies that are empty or all spaces.
            if (SelectedSupportTicket is null || string.IsNullOrWhiteSpace(TicketReply) || IsTicketBusy || !IsLoggedIn)
            {
                return;
            }

            var replied = false;
            IsTicketBusy = true;
            try
            {
                // The server returns the updated ticket, which replaces the selection so the new
                // reply appears without a separate detail load.
                var ticket = await _accountService.ReplySupportTicketAsync(
                    _serverUrlProvider(), _session!, SelectedSupportTicket.TicketId, TicketReply);
                if (ticket is null)
                {
                    StatusMessage = "回复提交失败，请稍后重试。";
                    return;
                }

                SelectedSupportTicket = ticket;
                TicketReply = string.Empty;
                StatusMessage = "回复已提交。";
                replied = true;
            }
            finally
            {
                IsTicketBusy = false;
            }

            // The list is refreshed after the busy flag drops, which also reloads the selected
            // ticket through LoadSupportTicketsAsync.
            if (replied)
            {
                await LoadSupportTicketsAsync();
            }
        }

        private async Task CloseSupportTicketAsync()
        {
            if (SelectedSupportTicket is null || IsTicketBusy || !IsLoggedIn)
            {
                return;
            }

            // The id is captured before the call so the detail reload below still targets this
            // ticket even if the selection changes during the await.
            var ticketId = SelectedSupportTicket.TicketId;
            var closed = false;
            IsTicketBusy = true;
            try
            {
                closed = await _accountService.CloseSupportTicketAsync(_serverUrlProvider(), _session!, ticketId);
                if (closed)
                {
                    StatusMessage = "工单已关闭。";
                }
            }
            finally
            {
                IsTicketBusy = false;
            }

            // Reloads just this ticket so its status changes to closed. The list is not reloaded
            // here.
            if (closed)
            {
                await LoadSupportTicketAsync(ticketId);
            }
        }

        private async Task DeleteSupportTicketAsync(SupportTicketSummary? summary)
        {
            if (summary is null || IsTicketBusy || !IsLoggedIn)
            {
                return;
            }

            // Asks for confirmation before any busy flag is set, so cancelling leaves the state
            // unchanged.
            var confirmed = ThemedMessageBoxDialog.Show(
                System.Windows.Application.Current?.MainWindow,
                "确定删除工单“" + summary.Subject + "”吗？删除后无法恢复。",
                "删除工单",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                "删除",
                "取消");
            if (confirmed != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            IsTicketBusy = true;
            try
            {
                var deleted = await _accountService.DeleteSupportTicketAsync(_serverUrlProvider(), _session!, summary.TicketId);
                if (!deleted)
                {
                    StatusMessage = "工单删除失败，请稍后重试。";
                    return;
                }

                // Clears the detail pane only when the deleted ticket is the one open. Ids are
                // compared without regard to case.
                if (string.Equals(SelectedSupportTicket?.TicketId, summary.TicketId, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedSupportTicket = null;
                }

                // Removes the same summary instance the command received, with no list reload.
                SupportTickets.Remove(summary);
                StatusMessage = "工单已删除。";
            }
            finally
            {
                IsTicketBusy = false;
            }
        }

        private async Task UploadSupportTicketAttachmentAsync()
        {
            if (SelectedSupportTicket is null || IsTicketBusy || !IsLoggedIn)
            {
                return;
            }

            // Unlike the pre-creation picker, this one also offers archives and text logs. No
            // local type or size check is made here, and the server's null result triggers the 10
            // MB hint.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择工单附件",
                Filter = "图片或 PDF|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp;*.pdf|支持的文件|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp;*.pdf;*.zip;*.7z;*.log;*.txt|所有文件|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var ticketId = SelectedSupportTicket.TicketId;
            var uploaded = false;
            IsTicketBusy = true;
            try
            {
                var attachment = await _accountService.UploadSupportTicketAttachmentAsync(
                    _serverUrlProvider(), _session!, ticketId, dialog.FileName);
                if (attachment is null)
                {
                    StatusMessage = "附件上传失败：仅支持 10 MB 以内的图片、日志或压缩包。";
                    return;
                }

                StatusMessage = "附件已上传。";
                uploaded = true;
            }
            finally
            {
                IsTicketBusy = false;
            }

            if (uploaded)
            {
                await LoadSupportTicketAsync(ticketId);
            }
        }

        public Task CheckForUpdatesNowAsync() => CheckForUpdatesAsync(false);

        /// <summary>
        /// The automatic flag controls only the progress and "up to date" messages. A found update
        /// always replaces StatusMessage, and a failed check clears any update found earlier.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool automatic)
        {
            // The R5 build never contacts the update service. Only a manual check explains why,
            // and the automatic check returns quietly.
            if (RuntimeEnvironment.IsCustomerR5Build)
            {
                if (!automatic)
                {
                    StatusMessage = "当前为客户兼容版 r5，保留专用 calneRel 导入流程。程序更新请联系官方获取兼容安装包；购买、场景同步与授权验证不受影响。";
                }

                return;
            }

            if (_isCheckingForUpdates)
            {
                return;
            }

            // Requery runs right after the flag is set so the check button greys out while the
            // request is in flight.
            _isCheckingForUpdates = true;
            CommandManager.InvalidateRequerySuggested();
            if (!automatic)
            {
                StatusMessage = "正在检查更新...";
            }

            try
            {
                // A new SoftwareUpdateService is built for each check. A null result is treated as
                // "already up to date".
                var updateResult = await new SoftwareUpdateService("https://updates.vsm.example/updates/windows/latest.json", null).CheckAsync();
                _availableUpdateResult = updateResult;
                AvailableUpdate = updateResult?.Manifest;
                if (updateResult is null)
                {
                    if (!automatic)
                    {
                        StatusMessage = "当前已是最新版本 v" + SoftwareVersionText + "。";
                    }
                }
                else
                {
                    StatusMessage = UpdateSummaryText;
                    // A manual check always opens the dialog. An automatic one opens it only the
                    // first time in this instance and only when the host allows it, and the host
                    // is then told the prompt was shown.
                    if (!automatic || (!_hasShownAutomaticUpdatePrompt && _shouldShowAutomaticUpdatePrompt()))
                    {
                        if (automatic)
                        {
                            _hasShownAutomaticUpdatePrompt = true;
                            _markAutomaticUpdatePromptShown();
                        }

                        ShowUpdateDialog(updateResult);
                    }
                }
            }
            catch
            {
                // Any failure, including the update information failing the service's checks,
                // clears the known update so the download command is disabled.
                AvailableUpdate = null;
                _availableUpdateResult = null;
                if (!automatic)
                {
                    StatusMessage = "暂时无法连接更新服务器，或更新信息未通过安全校验，请稍后重试。";
                }
            }
            finally
            {
                // The flag is cleared in finally so a failed check still re-enables the button.
                _isCheckingForUpdates = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async Task ScheduleAutomaticUpdateCheckAsync()
        {
            try
            {
                // Waits eight seconds so the automatic check runs after the window is up. It is
                // started from the constructor without awaiting.
                await Task.Delay(TimeSpan.FromSeconds(8));
                await CheckForUpdatesAsync(true);
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Shows the dialog again from the stored result. Without one, for instance after a failed
        /// check, the user is asked to check again.
        /// </summary>
        private void OpenUpdateDownload()
        {
            if (_availableUpdateResult is not null)
            {
                ShowUpdateDialog(_availableUpdateResult);
                return;
            }

            StatusMessage = "更新信息已失效，请重新检查更新。";
        }

        /// <summary>
        /// Both Exit and Install shut the application down, and any other dialog result returns to
        /// the window unchanged.
        /// </summary>
        private void ShowUpdateDialog(SoftwareUpdateCheckResult update)
        {
            var action = SoftwareUpdateWindow.Show(System.Windows.Application.Current?.MainWindow, update);
            if (action == SoftwareUpdateDialogAction.Exit)
            {
                System.Windows.Application.Current?.Shutdown();
            }
            else if (action == SoftwareUpdateDialogAction.Install)
            {
                System.Windows.Application.Current?.Shutdown();
            }
        }

        /// <summary>
        /// The cast sends the call to the private object overload, so the public entry point gets
        /// the same logged-out redirect and device-panel closing.
        /// </summary>
        public void SelectSection(string section)
        {
            SelectSection((object)section);
        }

        /// <summary>
        /// Every property derived from the license is raised by hand, because none of them is
        /// stored and the view has no other way to learn the license changed.
        /// </summary>
        public void UpdateLicense(LicenseInfo licenseInfo)
        {
            _licenseInfo = licenseInfo;
            OnPropertyChanged(nameof(PlanDisplayName));
            OnPropertyChanged(nameof(LicensePlanTitle));
            OnPropertyChanged(nameof(UpgradeButtonText));
            OnPropertyChanged(nameof(IsTrialPlan));
            OnPropertyChanged(nameof(IsPaidLongTermPlan));
            OnPropertyChanged(nameof(IsPaidRenewalDue));
            OnPropertyChanged(nameof(IsExpiredLicense));
            OnPropertyChanged(nameof(IsLicenseActive));
            OnPropertyChanged(nameof(IsLicenseAttentionRequired));
            OnPropertyChanged(nameof(LicenseStatusText));
            OnPropertyChanged(nameof(LicenseExpireText));
            OnPropertyChanged(nameof(LicenseDeviceText));
            OnPropertyChanged(nameof(LicenseRemainingDaysText));
            OnPropertyChanged(nameof(LicenseTypeText));
            OnPropertyChanged(nameof(LicenseDeviceSummaryText));
            OnPropertyChanged(nameof(HasReachedDeviceLimit));
            OnPropertyChanged(nameof(DeviceLimitText));
            OnPropertyChanged(nameof(AccountPlanBadgeText));
        }

        /// <summary>
        /// Used by the host to push a session in. It does not call _sessionChanged back, which
        /// avoids a loop with the host's own handler.
        /// </summary>
        public void UpdateSession(AccountSession? session)
        {
            _session = session;
            if (IsLoggedIn)
            {
                LoadProfileFields();
                RefreshAvatarState();
            }
            else
            {
                DeviceActivationCode = string.Empty;
                ClearProfileFields();
                // Logged out, the header avatar goes back to the first default key, so
                // DefaultAvatarKeys must not be empty.
                AvatarImageSource = _avatarService.GetDefaultAvatarSource(_avatarService.DefaultAvatarKeys[0]);
                SelectedSection = "login";
            }

            RaiseAccountStateChanged();
        }

        /// <summary>
        /// Parameters that are not strings, or are blank, are ignored. Only section names compared
        /// here get special handling, and any other string is stored as it is.
        /// </summary>
        private void SelectSection(object parameter)
        {
            if (parameter is not string section || string.IsNullOrWhiteSpace(section))
            {
                return;
            }

            // Sections that need an account fall back to login while signed out. "software",
            // "register" and "reset" remain reachable.
            if (!IsLoggedIn && section is "profile" or "license" or "tickets")
            {
                section = "login";
            }

            // Leaving the license section closes the device panel and any pending unbind
            // confirmation.
            if (section != "license")
            {
                CloseDeviceManagement();
            }

            SelectedSection = section;
            // Selecting the ticket section reloads its list without awaiting the load.
            if (section == "tickets" && IsLoggedIn)
            {
                _ = LoadSupportTicketsAsync();
            }
        }

        /// <summary>
        /// IsBusy is cleared once the service returns, before the result is checked. On failure the
        /// service message stays visible and the form keeps its input.
        /// </summary>
        private async Task LoginAsync()
        {
            IsBusy = true;
            StatusMessage = "正在登录...";
            var result = await _accountService.LoginAsync(_serverUrlProvider(), LoginIdentifier.Trim(), LoginPassword);
            IsBusy = false;
            StatusMessage = result.Message;
            if (!result.Success || result.Session is null)
            {
                return;
            }

            // Credentials are saved before the session is applied, with the identifier as typed
            // rather than trimmed. After the switch to "profile", the window is closed through the
            // host.
            SaveRememberedLoginIfEnabled(LoginIdentifier, LoginPassword);
            ApplySession(result.Session);
            SelectedSection = "profile";
            _closeAction();
        }

        private async Task RequestPasswordResetCodeAsync()
        {
            IsBusy = true;
            StatusMessage = "正在发送验证码...";
            var result = await _accountService.RequestPasswordResetCodeAsync(_serverUrlProvider(), ResetEmail.Trim());
            IsBusy = false;
            StatusMessage = result.Message;
            // A newly sent code clears any code typed earlier, so an old code is not submitted by
            // mistake.
            if (result.Success)
            {
                ResetCode = string.Empty;
            }
        }

        private async Task RequestRegistrationEmailCodeAsync()
        {
            IsBusy = true;
            StatusMessage = "正在发送注册验证码...";
            var result = await _accountService.RequestRegistrationEmailCodeAsync(_serverUrlProvider(), RegisterEmail.Trim());
            IsBusy = false;
            StatusMessage = result.Message;
            if (result.Success)
            {
                // Clearing goes through the sanitizing setter, which re-evaluates CanRegister now
                // that the code length is zero.
                RegisterEmailVerificationCode = string.Empty;
            }
        }

        private async Task ResetPasswordAsync()
        {
            IsBusy = true;
            StatusMessage = "正在重置密码...";
            var resetEmail = ResetEmail.Trim();
            var result = await _accountService.ResetPasswordAsync(
                _serverUrlProvider(),
                resetEmail,
                ResetCode.Trim(),
                ResetPassword);
            IsBusy = false;
            if (!result.Success)
            {
                StatusMessage = result.Message;
                return;
            }

            // On success the reset email becomes the login identifier and the reset fields are
            // cleared. The message is set after the section switch because the SelectedSection
            // setter clears StatusMessage.
            LoginIdentifier = resetEmail;
            ResetCode = string.Empty;
            ResetPassword = string.Empty;
            ResetPasswordConfirm = string.Empty;
            SelectedSection = "login";
            StatusMessage = result.Message;
        }

        private async Task RegisterAsync()
        {
            // A code that is not yet "valid", whether still checking or typed too fast, is
            // validated once more without the delay. Registration stops if it still fails.
            if (!string.IsNullOrWhiteSpace(RegisterInvitationCode) && InvitationValidationState != "valid")
            {
                await ValidateInvitationCodeAsync(RegisterInvitationCode, skipDelay: true);
                if (InvitationValidationState != "valid")
                {
                    StatusMessage = InvitationValidationMessage;
                    return;
                }
            }

            IsBusy = true;
            StatusMessage = "正在创建账号...";
            // The invitation code is sent trimmed, and the verification code is sent as the setter
            // already reduced it to digits.
            var result = await _accountService.RegisterAsync(
                _serverUrlProvider(),
                RegisterUserName.Trim(),
                RegisterEmail.Trim(),
                string.Empty,
                RegisterPassword,
                RegisterInvitationCode.Trim(),
                RegisterEmailVerificationCode);
            IsBusy = false;
            StatusMessage = result.Message;
            if (!result.Success || result.Session is null)
            {
                return;
            }

            var session = result.Session;
            // The new credentials fill the login form and are remembered under the same rule as a
            // login.
            LoginIdentifier = RegisterEmail.Trim();
            LoginPassword = RegisterPassword;
            SaveRememberedLoginIfEnabled(LoginIdentifier, LoginPassword);
            RegisterPassword = string.Empty;
            RegisterEmailVerificationCode = string.Empty;
            // Clearing the code starts a validation that resets the state to "idle". The terms box
            // is unticked so the next registration must accept it again.
            RegisterInvitationCode = string.Empty;
            HasAcceptedRegistrationTerms = false;
            ApplySession(session);
            SelectedSection = "profile";
            // The host is told about the new registration only after ApplySession has already
            // raised _sessionChanged with the same session.
            _registrationSucceeded?.Invoke(session);
            _closeAction();
        }

        private async Task ValidateInvitationCodeAsync(string invitationCode, bool skipDelay = false)
        {
            // Each run captures its own version number. For example, typing "A" then "AB" within
            // 320 ms gives runs 1 and 2, and run 1 sees version 2 after its delay and quits
            // without calling the server.
            var validationVersion = ++_invitationValidationVersion;
            var normalizedCode = invitationCode.Trim().ToUpperInvariant();
            // An empty code resets the hint at once and leaves CanRegister free to allow
            // registration without a code.
            if (normalizedCode.Length == 0)
            {
                InvitationValidationState = "idle";
                InvitationValidationMessage = "支持推广链接自动带入、手动填写并关联推广服务商";
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            InvitationValidationState = "checking";
            InvitationValidationMessage = "正在验证邀请码并匹配推广服务商...";
            CommandManager.InvalidateRequerySuggested();

            if (!skipDelay)
            {
                await Task.Delay(320);
            }

            if (validationVersion != _invitationValidationVersion)
            {
                return;
            }

            var result = await _accountService.ValidateInvitationCodeAsync(_serverUrlProvider(), normalizedCode);
            // The result is also dropped when the box no longer holds the code that was checked,
            // for example after a registration cleared it during the request.
            if (validationVersion != _invitationValidationVersion ||
                !string.Equals(RegisterInvitationCode.Trim(), normalizedCode, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            InvitationValidationState = result.IsValid ? "valid" : "invalid";
            InvitationValidationMessage = result.IsValid
                ? result.Message
                : string.IsNullOrWhiteSpace(result.Message) ? "邀请码无效，请检查后重试。" : result.Message;
            CommandManager.InvalidateRequerySuggested();
        }

        private void ApplyLaunchInvitationCode()
        {
            // Skips the executable path that GetCommandLineArgs puts first.
            var invitationCode = ResolveLaunchInvitationCode(Environment.GetCommandLineArgs().Skip(1));
            if (string.IsNullOrWhiteSpace(invitationCode))
            {
                return;
            }

            _isApplyingLaunchInvitationCode = true;
            // The auto-filled flag is set before the code, and the launch flag stops the code's
            // setter from turning it off again.
            IsInvitationCodeAutoFilled = true;
            RegisterInvitationCode = invitationCode;
            _isApplyingLaunchInvitationCode = false;
            SelectedSection = "register";
        }

        private static string ResolveLaunchInvitationCode(IEnumerable<string> arguments)
        {
            var values = arguments.Where(argument => !string.IsNullOrWhiteSpace(argument)).ToList();
            for (var index = 0; index < values.Count; index++)
            {
                var argument = values[index].Trim();
                if (argument.Equals("--invite", StringComparison.OrdinalIgnoreCase) ||
                    argument.Equals("--invitation-code", StringComparison.OrdinalIgnoreCase))
                {
                    // A flag given as the last argument has no value, so the result is empty and
                    // later arguments are not scanned.
                    return index + 1 < values.Count ? NormalizeInvitationCode(values[index + 1]) : string.Empty;
                }

                var separatorIndex = argument.IndexOf('=');
                // The test for a separator index greater than zero skips arguments that start with
                // "=", which have no name to match.
                if (separatorIndex > 0)
                {
                    var name = argument[..separatorIndex];
                    if (name.Equals("--invite", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("--invitation-code", StringComparison.OrdinalIgnoreCase))
                    {
                        return NormalizeInvitationCode(argument[(separatorIndex + 1)..]);
                    }
                }

                if (!Uri.TryCreate(argument, UriKind.Absolute, out var uri))
                {
                    continue;
                }

                // Query pairs without "=" are skipped. Split with a limit of two keeps any further
                // "=" inside the value.
                foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var keyValue = pair.Split('=', 2);
                    if (keyValue.Length != 2)
                    {
                        continue;
                    }

                    if (keyValue[0].Equals("invite", StringComparison.OrdinalIgnoreCase) ||
                        keyValue[0].Equals("invitationCode", StringComparison.OrdinalIgnoreCase))
                    {
                        return NormalizeInvitationCode(keyValue[1]);
                    }
                }
            }

            return string.Empty;
        }

        private static string NormalizeInvitationCode(string value)
        {
            // Percent escapes are decoded before trimming and upper-casing, so "%20ab" becomes
            // "AB".
            return Uri.UnescapeDataString(value).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Returns whether the server accepted the changes, so SaveAccountChangesAsync can skip the
        /// password step when the profile save fails.
        /// </summary>
        private async Task<bool> SaveProfileAsync()
        {
            if (_session is null)
            {
                return false;
            }

            IsBusy = true;
            StatusMessage = "正在保存个人资料...";
            var result = await _accountService.UpdateProfileAsync(_serverUrlProvider(), _session, ProfileUserName.Trim(), ProfileEmail.Trim(), ProfilePhone.Trim());
            IsBusy = false;
            StatusMessage = result.Message;
            // On success the returned session replaces the current one, and the service message is
            // swapped for a fixed confirmation.
            if (result.Success && result.Session is not null)
            {
                ApplySession(result.Session);
                StatusMessage = "资料已保存";
                return true;
            }

            return false;
        }

        private async Task SaveAccountChangesAsync()
        {
            if (!CanSaveProfile)
            {
                StatusMessage = "请检查账户名称和邮箱后再保存。";
                return;
            }

            // A password change is attempted when any of the three fields holds text. For example,
            // filling only the new password makes CanChangePassword false, and nothing is saved at
            // all.
            var hasPasswordChanges = !string.IsNullOrWhiteSpace(CurrentPassword)
                || !string.IsNullOrWhiteSpace(NewPassword)
                || !string.IsNullOrWhiteSpace(NewPasswordConfirm);

            if (hasPasswordChanges && !CanChangePassword)
            {
                StatusMessage = "请完整填写密码，并确认两次新密码一致。";
                return;
            }

            // The profile is saved first and the password second. A profile failure stops both,
            // while a password failure comes after the profile is already stored.
            var profileSaved = await SaveProfileAsync();
            if (!profileSaved)
            {
                return;
            }

            if (hasPasswordChanges)
            {
                await ChangePasswordAsync();
            }
        }

        private async Task ChangePasswordAsync()
        {
            if (_session is null)
            {
                return;
            }

            // Checked here again because SaveAccountChangesAsync is not the only way in, and
            // ChangePasswordCommand can reach this method on its own.
            if (NewPassword != NewPasswordConfirm)
            {
                StatusMessage = "两次输入的新密码不一致。";
                return;
            }

            IsBusy = true;
            StatusMessage = "正在修改密码...";
            var result = await _accountService.ChangePasswordAsync(_serverUrlProvider(), _session, CurrentPassword, NewPassword);
            IsBusy = false;
            StatusMessage = result.Message;
            if (!result.Success)
            {
                return;
            }

            // The fields are cleared only on success, so a wrong current password leaves them for
            // correction.
            CurrentPassword = string.Empty;
            NewPassword = string.Empty;
            NewPasswordConfirm = string.Empty;
            StatusMessage = "密码修改成功，当前设备可继续使用，其他设备需要重新登录。";
        }

        private void OpenAvatarDialog()
        {
            if (!IsLoggedIn)
            {
                return;
            }

            // Pending values start from the stored state. A custom avatar lands in the pending
            // custom path, so saving without changes keeps it.
            var state = _avatarService.GetState(GetAccountAvatarKey());
            AvatarDialogPreviewSource = state.AvatarSource;
            _pendingAvatarKey = state.DefaultAvatarKey;
            _pendingCustomAvatarPath = state.IsCustomAvatar ? state.AvatarSource : string.Empty;
            _isRestoringDefaultAvatar = false;
            // No grid option is highlighted while a custom image is active.
            SetSelectedAvatarOption(state.IsCustomAvatar ? null : state.DefaultAvatarKey);
            IsAvatarDialogOpen = true;
        }

        private void SelectDefaultAvatar(object parameter)
        {
            if (parameter is not AccountAvatarOption option)
            {
                return;
            }

            // Picking a default drops any custom image or pending restore, so SaveAvatar then
            // stores this key.
            _pendingAvatarKey = option.Key;
            _pendingCustomAvatarPath = string.Empty;
            _isRestoringDefaultAvatar = false;
            AvatarDialogPreviewSource = option.ImageSource;
            SetSelectedAvatarOption(option.Key);
        }

        private void ChooseAvatarFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择头像",
                Filter = "头像图片 (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp|所有文件 (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            // Shows the dialog with the main window as owner, and Application.Current is
            // dereferenced without a null check.
            if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) != true)
            {
                return;
            }

            try
            {
                // The service prepares a preview copy of the file, and that copy is what gets
                // saved later. Only IO, invalid-data and not-supported errors are caught and
                // shown.
                _pendingCustomAvatarPath = _avatarService.PrepareCustomAvatarPreview(dialog.FileName);
                _pendingAvatarKey = string.Empty;
                _isRestoringDefaultAvatar = false;
                AvatarDialogPreviewSource = _pendingCustomAvatarPath;
                SetSelectedAvatarOption(null);
                StatusMessage = string.Empty;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException)
            {
                StatusMessage = ex.Message;
            }
        }

        /// <summary>
        /// Previews the account's assigned default rather than one the user picks, and flags the
        /// save to call RestoreAssignedDefault.
        /// </summary>
        private void RestoreDefaultAvatarPreview()
        {
            if (!IsLoggedIn)
            {
                return;
            }

            var state = _avatarService.GetState(GetAccountAvatarKey());
            _pendingAvatarKey = state.DefaultAvatarKey;
            _pendingCustomAvatarPath = string.Empty;
            _isRestoringDefaultAvatar = true;
            AvatarDialogPreviewSource = _avatarService.GetDefaultAvatarSource(state.DefaultAvatarKey);
            SetSelectedAvatarOption(state.DefaultAvatarKey);
        }

        private void SaveAvatar()
        {
            if (!IsLoggedIn)
            {
                return;
            }

            try
            {
                AccountAvatarState state;
                // A pending custom path comes first, then a restore, then the chosen default key.
                if (!string.IsNullOrWhiteSpace(_pendingCustomAvatarPath))
                {
                    state = _avatarService.SaveCustomAvatar(GetAccountAvatarKey(), _pendingCustomAvatarPath);
                }
                else if (_isRestoringDefaultAvatar)
                {
                    state = _avatarService.RestoreAssignedDefault(GetAccountAvatarKey());
                }
                else
                {
                    state = _avatarService.UseDefaultAvatar(GetAccountAvatarKey(), _pendingAvatarKey);
                }

                AvatarImageSource = state.AvatarSource;
                AvatarDialogPreviewSource = state.AvatarSource;
                IsAvatarDialogOpen = false;
                // The message is chosen before the restore flag is cleared on the next line, since
                // that line would change the choice.
                StatusMessage = _isRestoringDefaultAvatar ? "已恢复默认头像" : "头像更新成功";
                _isRestoringDefaultAvatar = false;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException)
            {
                StatusMessage = ex.Message;
            }
        }

        /// <summary>
        /// Only pending values are reset. The preview source stays as it was until OpenAvatarDialog
        /// reads the stored state again.
        /// </summary>
        private void CancelAvatarDialog()
        {
            IsAvatarDialogOpen = false;
            _pendingAvatarKey = string.Empty;
            _pendingCustomAvatarPath = string.Empty;
            _isRestoringDefaultAvatar = false;
        }

        private void CopyAccountId()
        {
            if (!IsLoggedIn || string.IsNullOrWhiteSpace(AccountIdText) || AccountIdText == "-")
            {
                return;
            }

            try
            {
                // Clipboard access can fail while another process holds it, so any exception
                // becomes a retry message. This copy reports through StatusMessage, not the device
                // panel's message.
                System.Windows.Clipboard.SetText(AccountIdText);
                StatusMessage = "已复制";
            }
            catch
            {
                StatusMessage = "复制失败，请稍后重试。";
            }
        }

        private void CopyActivationAccount()
        {
            CopyDeviceManagementText(ActivationAccountText, "激活账号已复制");
        }

        private void CopyDeviceActivationCode()
        {
            CopyDeviceManagementText(DeviceActivationCode, "激活码已复制");
        }

        /// <summary>
        /// Used by the device panel's copy buttons. The result goes to DeviceStatusMessage with the
        /// success and error flags, and blank or "-" values are ignored.
        /// </summary>
        private void CopyDeviceManagementText(string value, string successMessage)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "-")
            {
                return;
            }

            try
            {
                System.Windows.Clipboard.SetText(value);
                IsStatusError = false;
                IsStatusSuccess = true;
                DeviceStatusMessage = successMessage;
            }
            catch
            {
                IsStatusError = true;
                IsStatusSuccess = false;
                DeviceStatusMessage = "复制失败，请稍后重试。";
            }
        }

        private async Task OpenDeviceManagementAsync()
        {
            if (!IsLoggedIn || IsDeviceOperationBusy)
            {
                return;
            }

            // Opening the panel also selects the license section, and clears any pending unbind
            // and the previously shown activation code.
            SelectedSection = "license";
            IsDeviceManagementOpen = true;
            IsDeviceUnbindConfirmationOpen = false;
            PendingUnbindDevice = null;
            DeviceActivationCode = string.Empty;
            IsDeviceOperationBusy = true;
            IsStatusError = false;
            IsStatusSuccess = false;
            DeviceStatusMessage = "正在同步授权设备...";
            try
            {
                var response = await _loadLicenseDevicesAsync();
                // The device list is replaced even when the response reports failure. DeviceCount
                // follows the list only on success.
                SetDeviceActivationCode(response.ActivationCode);
                LicenseDevices.Clear();
                foreach (var device in response.Devices)
                {
                    LicenseDevices.Add(device);
                }

                if (response.Success)
                {
                    _licenseInfo.DeviceCount = LicenseDevices.Count;
                }

                IsStatusError = !response.Success;
                IsStatusSuccess = response.Success;
                DeviceStatusMessage = response.Message;
            }
            catch (Exception ex)
            {
                IsStatusError = true;
                IsStatusSuccess = false;
                DeviceStatusMessage = "无法加载授权设备：" + ex.Message;
            }
            finally
            {
                // The device-count properties are raised by hand because _licenseInfo was changed
                // in place and raises no notification of its own.
                IsDeviceOperationBusy = false;
                OnPropertyChanged(nameof(LicenseDeviceText));
                OnPropertyChanged(nameof(LicenseDeviceSummaryText));
                OnPropertyChanged(nameof(HasReachedDeviceLimit));
                OnPropertyChanged(nameof(DeviceLimitText));
            }
        }

        /// <summary>
        /// Closing the panel also cancels any open unbind confirmation.
        /// </summary>
        private void CloseDeviceManagement()
        {
            IsDeviceUnbindConfirmationOpen = false;
            PendingUnbindDevice = null;
            IsDeviceManagementOpen = false;
        }

        /// <summary>
        /// Repeats the command predicate's checks, so a direct call with a device that cannot be
        /// unbound does nothing.
        /// </summary>
        private void RequestUnbindDevice(object parameter)
        {
            if (parameter is not LicenseDeviceInfo device || !device.CanUnbind || IsDeviceOperationBusy)
            {
                return;
            }

            PendingUnbindDevice = device;
            IsDeviceUnbindConfirmationOpen = true;
        }

        private void CancelUnbindDevice()
        {
            IsDeviceUnbindConfirmationOpen = false;
            PendingUnbindDevice = null;
        }

        private async Task ConfirmUnbindDeviceAsync()
        {
            // Copied to a local because PendingUnbindDevice is cleared before the refresh below,
            // while the device's details are still needed for the message.
            var device = PendingUnbindDevice;
            if (device is null || IsDeviceOperationBusy)
            {
                return;
            }

            IsDeviceOperationBusy = true;
            IsStatusError = false;
            IsStatusSuccess = false;
            DeviceStatusMessage = "正在解除设备授权...";
            try
            {
                var result = await _unbindLicenseDeviceAsync(device.LicenseId, device.BindingId, device.IsCurrentDevice);
                IsStatusError = !result.Success;
                IsStatusSuccess = result.Success;
                // Unbinding the current machine gets its own success text. A failure shows the
                // delegate's message unchanged.
                DeviceStatusMessage = result.Success
                    ? device.IsCurrentDevice
                        ? "设备授权已解除，当前账号仍保持登录，当前电脑的专业权益已关闭。现在可在其他电脑绑定此设备名额。"
                        : "已解除 " + device.DeviceName + " 的授权，设备名额已立即释放。"
                    : result.Message;
                IsDeviceUnbindConfirmationOpen = false;
                PendingUnbindDevice = null;

                // After a successful unbind the list is reloaded. If the reload fails, the unbind
                // message and the reload message are combined into one error.
                if (result.Success)
                {
                    var refreshed = await _loadLicenseDevicesAsync();
                    SetDeviceActivationCode(refreshed.ActivationCode);
                    LicenseDevices.Clear();
                    foreach (var item in refreshed.Devices)
                    {
                        LicenseDevices.Add(item);
                    }

                    if (refreshed.Success)
                    {
                        _licenseInfo.DeviceCount = LicenseDevices.Count;
                    }
                    else
                    {
                        IsStatusError = true;
                        IsStatusSuccess = false;
                        DeviceStatusMessage = (result.Message + " " + refreshed.Message).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                IsStatusError = true;
                IsStatusSuccess = false;
                DeviceStatusMessage = "解除设备授权失败：" + ex.Message;
            }
            finally
            {
                IsDeviceOperationBusy = false;
                OnPropertyChanged(nameof(LicenseDeviceText));
                OnPropertyChanged(nameof(LicenseDeviceSummaryText));
                OnPropertyChanged(nameof(HasReachedDeviceLimit));
                OnPropertyChanged(nameof(DeviceLimitText));
            }
        }

        /// <summary>
        /// Logged out, both the header and the preview fall back to the first default avatar, and
        /// the grid selection is left as it was.
        /// </summary>
        private void RefreshAvatarState()
        {
            if (!IsLoggedIn)
            {
                AvatarImageSource = _avatarService.GetDefaultAvatarSource(_avatarService.DefaultAvatarKeys[0]);
                AvatarDialogPreviewSource = AvatarImageSource;
                return;
            }

            var state = _avatarService.GetState(GetAccountAvatarKey());
            AvatarImageSource = state.AvatarSource;
            AvatarDialogPreviewSource = state.AvatarSource;
            SetSelectedAvatarOption(state.IsCustomAvatar ? null : state.DefaultAvatarKey);
        }

        private void SetSelectedAvatarOption(string? avatarKey)
        {
            foreach (var option in AvatarOptions)
            {
                option.IsSelected = string.Equals(option.Key, avatarKey, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The avatar is stored per account under the first usable identifier: the account id, then
        /// the email, then the user name. Without a session the fixed key "local-user" is used.
        /// </summary>
        private string GetAccountAvatarKey()
        {
            if (_session is null)
            {
                return "local-user";
            }

            if (!string.IsNullOrWhiteSpace(_session.Account.AccountId))
            {
                return _session.Account.AccountId;
            }

            return string.IsNullOrWhiteSpace(_session.Account.Email)
                ? _session.Account.UserName
                : _session.Account.Email;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. The identifier is preserved first,
        /// because it is read from the session that is about to be cleared.
        /// </summary>
        public Task LogoutAsync()
        {
            if (IsBusy || !IsLoggedIn)
            {
                return Task.CompletedTask;
            }

            IsBusy = true;
            StatusMessage = "正在退出登录...";

            PreserveLoginIdentifierFromSession();
            // The logout request is not awaited. The local session is dropped right after, without
            // waiting for the server.
            _accountService.LogoutAsync(_serverUrlProvider(), _session);
            _session = null;
            ClearProfileFields();
            RaiseAccountStateChanged();
            // The host is told only after the account properties are raised, and the status text
            // comes after the switch to login so the section setter does not clear it.
            _sessionChanged(null);
            SelectedSection = "login";
            StatusMessage = "已退出登录。";
            IsBusy = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike LogoutAsync it ignores IsBusy and the login state, so it can end a session
        /// mid-operation. It clears IsBusy at the end.
        /// </summary>
        public Task ForceLogoutAsync()
        {
            var session = _session;
            PreserveLoginIdentifierFromSession();
            _accountService.LogoutAsync(_serverUrlProvider(), session);
            _session = null;
            ClearProfileFields();
            RaiseAccountStateChanged();
            _sessionChanged(null);
            SelectedSection = "login";
            StatusMessage = "账号已在服务器端冻结。";
            IsBusy = false;
            return Task.CompletedTask;
        }

        private void PreserveLoginIdentifierFromSession()
        {
            // An identifier the user has already typed is kept. Otherwise the email, user name or
            // account id from the session fills the login box.
            if (_session is null || !string.IsNullOrWhiteSpace(LoginIdentifier))
            {
                return;
            }

            LoginIdentifier = !string.IsNullOrWhiteSpace(_session.Account.Email)
                ? _session.Account.Email
                : !string.IsNullOrWhiteSpace(_session.Account.UserName)
                    ? _session.Account.UserName
                    : _session.Account.AccountId;
        }

        private void LoadRememberedLogin()
        {
            try
            {
                // Any load failure is swallowed, and the login form simply starts empty.
                var remembered = _rememberedLoginService.Load();
                if (remembered is null)
                {
                    return;
                }

                // Backing fields are set directly to skip the setters. Going through
                // RememberLoginSevenDays would run its clearing logic, and these run before any
                // command exists.
                _loginIdentifier = remembered.Identifier;
                _loginPassword = remembered.Password;
                _rememberLoginSevenDays = true;
            }
            catch
            {
            }
        }

        private void SaveRememberedLoginIfEnabled(string identifier, string password)
        {
            try
            {
                // Saves when the option is on and clears when it is off, so the stored credentials
                // always follow the last successful sign-in. Errors are ignored.
                if (RememberLoginSevenDays)
                {
                    _rememberedLoginService.Save(identifier, password);
                }
                else
                {
                    _rememberedLoginService.Clear();
                }
            }
            catch
            {
            }
        }

        private void TryClearRememberedLogin()
        {
            try
            {
                _rememberedLoginService.Clear();
            }
            catch
            {
            }
        }

        private async Task ActivateLicenseAsync()
        {
            if (IsBusy)
            {
                return;
            }

            // These checks report through StatusMessage with the error flag set, because this
            // method can run with input the command predicate would not allow.
            if (!IsLoggedIn)
            {
                IsStatusError = true;
                StatusMessage = "请先登录账号，再激活授权。";
                return;
            }

            var activationCode = ActivationCode.Trim();
            if (activationCode.Length == 0)
            {
                IsStatusError = true;
                StatusMessage = "请输入激活码。";
                return;
            }

            IsBusy = true;
            IsStatusError = false;
            StatusMessage = "正在激活授权...";
            try
            {
                var result = await _activateLicenseAsync(activationCode);
                IsStatusError = !result.Success;
                // A blank message from the activation delegate is replaced with a default text for
                // success or failure.
                StatusMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? (result.Success ? "授权激活成功。" : "激活失败，请检查激活码后重试。")
                    : result.Message;
                if (result.Success)
                {
                    // On success the code is handed to the host's save hook so the device panel
                    // can show it later, and the input box is cleared.
                    _saveKnownActivationCode(activationCode);
                    ActivationCode = string.Empty;
                }
            }
            catch (Exception ex)
            {
                IsStatusError = true;
                StatusMessage = "激活失败：" + ex.Message;
            }
            finally
            {
                IsBusy = false;
                // The finally block raises CanActivateLicense and re-runs requery so the button
                // comes back even after an exception.
                OnPropertyChanged(nameof(CanActivateLicense));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// The order matters: the session is stored first, then the form fields and avatar reload
        /// from it, and only then are the bindings and the host told.
        /// </summary>
        private void ApplySession(AccountSession session)
        {
            _session = session;
            LoadProfileFields();
            RefreshAvatarState();
            RaiseAccountStateChanged();
            _sessionChanged(session);
        }

        private void LoadProfileFields()
        {
            // Profile fields are copied from the session so edits stay local until
            // SaveProfileAsync sends them.
            ProfileUserName = _session?.Account.UserName ?? string.Empty;
            ProfileEmail = _session?.Account.Email ?? string.Empty;
            ProfilePhone = _session?.Account.Phone ?? string.Empty;
        }

        private void ClearProfileFields()
        {
            ProfileUserName = string.Empty;
            ProfileEmail = string.Empty;
            ProfilePhone = string.Empty;
        }

        /// <summary>
        /// One place to raise every session-derived property. Call it after any change to _session,
        /// because none of these properties is stored.
        /// </summary>
        private void RaiseAccountStateChanged()
        {
            OnPropertyChanged(nameof(IsLoggedIn));
            OnPropertyChanged(nameof(IsLoggedOut));
            OnPropertyChanged(nameof(AccountDisplayName));
            OnPropertyChanged(nameof(AccountAvatarText));
            OnPropertyChanged(nameof(AccountDisplayContact));
            OnPropertyChanged(nameof(ActivationAccountText));
            OnPropertyChanged(nameof(AccountIdText));
            OnPropertyChanged(nameof(CreatedAtText));
            OnPropertyChanged(nameof(LastLoginText));
            OnPropertyChanged(nameof(LastLoginDetailText));
            OnPropertyChanged(nameof(AccountPlanBadgeText));
            OnPropertyChanged(nameof(CanSaveProfile));
            OnPropertyChanged(nameof(CanChangePassword));
            OnPropertyChanged(nameof(CanActivateLicense));
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
