/*
 * Builds the account and license text and flags that the main window binds to. Most members are
 * computed getters over `_accountSession`, `_licenseState`, `_settings` and `IsEnglish`, and they
 * hold no state of their own, so a view only sees a new value after a change notification.
 * `RaiseLanguageProperties` passes the current language to each sidebar, material and quick-tag
 * category and then raises every localized text property. The license status and detail texts test
 * cases in a fixed order: device binding, device limit, expiry, offline read-only, then normal.
 * Setters backed by private fields go through `SetProperty`, and some also raise dependent
 * properties or ask WPF to re-query command `CanExecute`.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;

namespace evvoVel.ViewModels
{
#pragma warning disable CS0067
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        private void RaiseLanguageProperties()
        {
            // The three collections are joined and passed through `Distinct`, so an item found in
            // more than one collection is updated once rather than once per collection.
            foreach (var category in SidebarCategories
                .Concat(MaterialCategories)
                .Concat(SidebarQuickTags)
                .Distinct())
            {
                // Each category gets the same flag, so labels in the sidebar, the material filters
                // and the quick tags all switch language together.
                category.SetLanguage(IsEnglish);
            }

            // Every text property is computed from `IsEnglish` and has no backing field. Bindings
            // re-read a getter only when its name is raised, so a localized property missing from
            // this list keeps its old-language text until something else raises it.
            OnPropertyChanged(nameof(LicenseCardToggleToolTip));
            OnPropertyChanged(nameof(AppearanceTitleText));
            OnPropertyChanged(nameof(ConsoleThemeText));
            OnPropertyChanged(nameof(DarkThemeText));
            OnPropertyChanged(nameof(LightThemeText));
            OnPropertyChanged(nameof(LanguageText));
            OnPropertyChanged(nameof(ChineseLanguageText));
            OnPropertyChanged(nameof(EnglishLanguageText));
            OnPropertyChanged(nameof(RestoreDefaultSettingsText));
            OnPropertyChanged(nameof(RestoreDefaultDescriptionText));
            OnPropertyChanged(nameof(RestoreDefaultText));
            OnPropertyChanged(nameof(CloseReminderText));
            OnPropertyChanged(nameof(CloseReminderDescriptionText));
            OnPropertyChanged(nameof(LogSettingsTitleText));
            OnPropertyChanged(nameof(LogModeText));
            OnPropertyChanged(nameof(SimpleLogModeText));
            OnPropertyChanged(nameof(DebugLogModeText));
            OnPropertyChanged(nameof(LogPathText));
            OnPropertyChanged(nameof(SystemSettingsText));
            OnPropertyChanged(nameof(AppearanceMenuText));
            OnPropertyChanged(nameof(LogsMenuText));
            OnPropertyChanged(nameof(CloseSettingsText));
            OnPropertyChanged(nameof(CalneRelConnectionText));
            OnPropertyChanged(nameof(SceneSettingsText));
            OnPropertyChanged(nameof(LicenseManagementText));
            OnPropertyChanged(nameof(CalneRelConnectionSettingsText));
            OnPropertyChanged(nameof(ApiAddressText));
            OnPropertyChanged(nameof(CalneRelLaunchPathText));
            OnPropertyChanged(nameof(RedetectText));
            OnPropertyChanged(nameof(LaunchCalneRelText));
            OnPropertyChanged(nameof(SceneLibraryScanPathText));
            OnPropertyChanged(nameof(ApplyText));
            OnPropertyChanged(nameof(OpenSystemSceneFolderText));
            OnPropertyChanged(nameof(MaterialLibraryPathText));
            OnPropertyChanged(nameof(OpenMaterialFolderText));
            OnPropertyChanged(nameof(MyScenesLibraryText));
            OnPropertyChanged(nameof(MyScenesDescriptionText));
            OnPropertyChanged(nameof(OpenMyScenesFolderText));
            OnPropertyChanged(nameof(AutoScanIntervalText));
            OnPropertyChanged(nameof(EnableFolderWatcherText));
            OnPropertyChanged(nameof(EnableFullDiskVirtualSetScanText));
            OnPropertyChanged(nameof(OpenLogFolderText));
            OnPropertyChanged(nameof(OpenText));
            OnPropertyChanged(nameof(CopyLogsText));
            OnPropertyChanged(nameof(ClearLogsText));
            OnPropertyChanged(nameof(LicenseInfoText));
            OnPropertyChanged(nameof(ManageLicenseText));
            OnPropertyChanged(nameof(LoginToViewLicenseText));
            OnPropertyChanged(nameof(LoginAccountDescriptionText));
            OnPropertyChanged(nameof(LoginNowText));
            OnPropertyChanged(nameof(TopSettingsText));
            OnPropertyChanged(nameof(TopHelpText));
            OnPropertyChanged(nameof(HelpAboutText));
            OnPropertyChanged(nameof(SystemInfoText));
            OnPropertyChanged(nameof(CalneRelVersionLabelText));
            OnPropertyChanged(nameof(ConnectionAddressText));
            OnPropertyChanged(nameof(ScanStatusLabelText));
            OnPropertyChanged(nameof(SceneLibraryLabelText));
            OnPropertyChanged(nameof(LogPathLabelText));
            OnPropertyChanged(nameof(RescanText));
            OnPropertyChanged(nameof(CurrentLicenseText));
            OnPropertyChanged(nameof(LicenseSummaryText));
            OnPropertyChanged(nameof(UpgradeOrActivateText));
            OnPropertyChanged(nameof(PricingDescriptionText));
            OnPropertyChanged(nameof(UpgradePlanText));
            OnPropertyChanged(nameof(ExistingActivationCodeText));
            OnPropertyChanged(nameof(ActivateLicenseText));
            OnPropertyChanged(nameof(RefreshLicenseText));
            OnPropertyChanged(nameof(ClaimPaidLicenseText));
            OnPropertyChanged(nameof(ContactSupportText));
            OnPropertyChanged(nameof(HelpAndSupportText));
            OnPropertyChanged(nameof(NotificationText));
            OnPropertyChanged(nameof(LoginText));
            OnPropertyChanged(nameof(UpdateText));
            OnPropertyChanged(nameof(SettingsDescriptionText));
            OnPropertyChanged(nameof(HelpDescriptionText));
            OnPropertyChanged(nameof(VideoTutorialText));
            OnPropertyChanged(nameof(SupportText));
            OnPropertyChanged(nameof(UserManualTextLabel));
            OnPropertyChanged(nameof(PrivacyPolicyText));
            OnPropertyChanged(nameof(AboutSoftwareText));
            OnPropertyChanged(nameof(MaterialsText));
            OnPropertyChanged(nameof(SceneLibraryText));
            OnPropertyChanged(nameof(TagsText));
            OnPropertyChanged(nameof(SceneSearchPlaceholderText));
            OnPropertyChanged(nameof(ClearSearchText));
            OnPropertyChanged(nameof(MaterialSearchPlaceholderText));
            OnPropertyChanged(nameof(MaterialSearchToolTipText));
            OnPropertyChanged(nameof(AllText));
            OnPropertyChanged(nameof(BackText));
            OnPropertyChanged(nameof(PreviousPageText));
            OnPropertyChanged(nameof(NextPageText));
            OnPropertyChanged(nameof(PerPageText));
            OnPropertyChanged(nameof(LoadingMaterialCacheText));
            OnPropertyChanged(nameof(NoMaterialsText));
            OnPropertyChanged(nameof(MaterialEmptyDescriptionText));
            OnPropertyChanged(nameof(ScanningText));
            OnPropertyChanged(nameof(NoVirtualScenesText));
            OnPropertyChanged(nameof(SceneFolderHintText));
            OnPropertyChanged(nameof(SceneEmptyTitleText));
            OnPropertyChanged(nameof(SceneEmptyDescriptionText));
            OnPropertyChanged(nameof(AboutVersionLabelText));
            OnPropertyChanged(nameof(AboutReleaseDateLabelText));
            OnPropertyChanged(nameof(AboutCopyrightLabelText));
            OnPropertyChanged(nameof(LicenseExpiresLabelText));
            OnPropertyChanged(nameof(LicenseDaysText));
            OnPropertyChanged(nameof(LicenseExpiredText));
            OnPropertyChanged(nameof(LicenseActiveText));
            OnPropertyChanged(nameof(LicenseTrialActiveText));
            OnPropertyChanged(nameof(HelpCenterText));
            OnPropertyChanged(nameof(CloseText));
            OnPropertyChanged(nameof(AboutDescriptionText));
            OnPropertyChanged(nameof(AutomationManagementText));
            OnPropertyChanged(nameof(AutomationDescriptionText));
            OnPropertyChanged(nameof(MultiPlatformText));
            OnPropertyChanged(nameof(MultiPlatformDescriptionText));
            OnPropertyChanged(nameof(StableReliabilityText));
            OnPropertyChanged(nameof(StableReliabilityDescriptionText));
            OnPropertyChanged(nameof(ContinuousUpdatesText));
            OnPropertyChanged(nameof(ContinuousUpdatesDescriptionText));
            OnPropertyChanged(nameof(CurrentVersionText));
            OnPropertyChanged(nameof(ReleaseDateText));
            OnPropertyChanged(nameof(CopyrightLabelText));
            OnPropertyChanged(nameof(SceneCategoryLabelText));
            OnPropertyChanged(nameof(ResolutionLabelText));
            OnPropertyChanged(nameof(FileSizeLabelText));
            OnPropertyChanged(nameof(UpdatedLabelText));
            OnPropertyChanged(nameof(ImportToCalneRelText));
            OnPropertyChanged(nameof(PreviewLargeText));
            OnPropertyChanged(nameof(ImportAnimationText));
            OnPropertyChanged(nameof(MarkHotText));
            OnPropertyChanged(nameof(DownloadSceneText));
            OnPropertyChanged(nameof(ImportBackgroundText));
            OnPropertyChanged(nameof(MaterialInfoText));
            OnPropertyChanged(nameof(VideoMaterialText));
            OnPropertyChanged(nameof(LicenseManagementCardText));
            OnPropertyChanged(nameof(CopyrightText));
            OnPropertyChanged(nameof(SceneLibraryManagementText));
            OnPropertyChanged(nameof(AddPathText));
            OnPropertyChanged(nameof(ImportSceneLibraryText));
            OnPropertyChanged(nameof(SaveSettingsText));
            OnPropertyChanged(nameof(QuickStartDescriptionText));
            OnPropertyChanged(nameof(FeedbackText));
            OnPropertyChanged(nameof(FeedbackDescriptionText));
            OnPropertyChanged(nameof(ContactUsText));
            OnPropertyChanged(nameof(ServiceHoursText));
            OnPropertyChanged(nameof(WorkdaySupportText));
            OnPropertyChanged(nameof(HolidaySupportText));
            OnPropertyChanged(nameof(OnlineServiceText));
            OnPropertyChanged(nameof(OfficialWebsiteText));
            OnPropertyChanged(nameof(CheckForUpdatesText));
            OnPropertyChanged(nameof(WatchQuickStartText));
            OnPropertyChanged(nameof(HelpSceneQuickStartText));
            OnPropertyChanged(nameof(HelpSceneQuickStartDescriptionText));
            OnPropertyChanged(nameof(HelpImportCalneRelText));
            OnPropertyChanged(nameof(HelpImportCalneRelDescriptionText));
            OnPropertyChanged(nameof(HelpSceneMigrationText));
            OnPropertyChanged(nameof(HelpSceneMigrationDescriptionText));
            OnPropertyChanged(nameof(HelpTroubleshootingText));
            OnPropertyChanged(nameof(HelpTroubleshootingDescriptionText));
            // The account and license texts are raised here as well as the static labels, because
            // their computed values also branch on `IsEnglish`.
            OnPropertyChanged(nameof(AccountHeaderText));
            OnPropertyChanged(nameof(AccountHeaderToolTip));
            OnPropertyChanged(nameof(LicenseCenterPlanTitle));
            OnPropertyChanged(nameof(HomeLicensePlanDisplayText));
            OnPropertyChanged(nameof(HomeLicenseStatusDisplayText));
            OnPropertyChanged(nameof(LicenseStatusDisplayText));
            OnPropertyChanged(nameof(LicensePlanDisplayText));
            OnPropertyChanged(nameof(LicenseRemainingDaysText));
            OnPropertyChanged(nameof(LicenseStatusDetailText));
            OnPropertyChanged(nameof(SectionTitle));
            OnPropertyChanged(nameof(SectionTitleDisplayText));
            OnPropertyChanged(nameof(SidebarCatalogDisplayTitle));
            OnPropertyChanged(nameof(SceneCountText));
            OnPropertyChanged(nameof(MaterialCountText));
            OnPropertyChanged(nameof(MaterialTypeAllDisplayText));
            OnPropertyChanged(nameof(MaterialTypeImageDisplayText));
            OnPropertyChanged(nameof(MaterialTypeVideoDisplayText));
        }

        /// <summary>
        /// This get-only auto-property can only be assigned during construction, so the same child
        /// view model is kept for the whole life of this object.
        /// </summary>
        public LicenseViewModel LicensePageViewModel { get; }
        public AccountCenterViewModel AccountCenterViewModel { get; }
        /// <summary>
        /// The session is checked against the current UTC time on every read. A missing session
        /// gives `null`, and `== true` turns that into false. A session that expires while the app
        /// runs turns this false without raising any notification.
        /// </summary>
        public bool IsAccountLoggedIn => _accountSession?.IsValid(DateTime.UtcNow) == true;
        /// <summary>
        /// The `!` depends on the `IsAccountLoggedIn` check just before it, which already failed
        /// for a null session.
        /// </summary>
        public string AccountHeaderText => IsAccountLoggedIn
            ? _accountSession!.Account.UserName
            : (IsEnglish ? "Log in / Register" : "登录 / 注册");
        /// <summary>
        /// Takes the first character of the user name, so "Alice" becomes "A". When signed out, or
        /// when the name is blank, it falls back to the fixed glyph and never slices an empty
        /// string.
        /// </summary>
        public string AccountHeaderAvatarText
        {
            get
            {
                var value = AccountHeaderText;
                return !IsAccountLoggedIn || string.IsNullOrWhiteSpace(value) ? "用" : value[..1];
            }
        }
        /// <summary>
        /// Email is preferred. The phone number is used only when the email is null, empty or
        /// whitespace.
        /// </summary>
        public string AccountHeaderToolTip => IsAccountLoggedIn
            ? (string.IsNullOrWhiteSpace(_accountSession!.Account.Email) ? _accountSession.Account.Phone : _accountSession.Account.Email)
            : (IsEnglish ? "Log in or register an account" : "登录或注册账号");
        /// <summary>
        /// Only Monthly and Yearly have their own tier names. Trial, and any other plan value,
        /// lands in the discard arm and gives "Trial".
        /// </summary>
        public string AccountPlanGlowTier => _licenseState.Plan switch
        {
            LicensePlan.Monthly => "Monthly",
            LicensePlan.Yearly => "Pro",
            _ => "Trial"
        };
        /// <summary>
        /// This is a constant, so bindings on it never change.
        /// </summary>
        public bool IsClientEdition => true;
        private bool IsTrialLicense => _licenseState.Plan == LicensePlan.Trial;
        /// <summary>
        /// This is the plan title for the license center. Here Yearly shows with the "PRO" suffix,
        /// unlike `LicensePlanDisplayText`.
        /// </summary>
        public string LicenseCenterPlanTitle => _licenseState.Plan switch
        {
            LicensePlan.Monthly => IsEnglish ? "Monthly" : "月付版",
            LicensePlan.Yearly => IsEnglish ? "Professional PRO" : "专业版 PRO",
            _ => IsEnglish ? "Trial" : "体验版"
        };
        /// <summary>
        /// Without a valid session the home card shows a sign-in prompt instead of the plan, even
        /// when `_licenseState` still holds a plan.
        /// </summary>
        public string HomeLicensePlanDisplayText => IsAccountLoggedIn
            ? LicenseCenterPlanTitle
            : (IsEnglish ? "Not signed in" : "未登录");
        /// <summary>
        /// The date comes from `LicenseExpiresAtDateText`, so it uses the local calendar day.
        /// </summary>
        public string HomeLicenseStatusDisplayText => IsAccountLoggedIn
            ? (IsEnglish ? "Valid until: " + LicenseExpiresAtDateText : "有效期至：" + LicenseExpiresAtDateText)
            : (IsEnglish ? "Log in to view license status" : "登录后查看授权状态");
        /// <summary>
        /// These are language-neutral badge strings with the same fallback as the tier: any plan
        /// other than Monthly or Yearly gives "TRIAL".
        /// </summary>
        public string LicenseCenterPlanBadge => _licenseState.Plan switch
        {
            LicensePlan.Monthly => "MONTHLY",
            LicensePlan.Yearly => "PRO",
            _ => "TRIAL"
        };
        /// <summary>
        /// When signed in, the account name wins. Otherwise the locally saved nickname is trimmed,
        /// and if it is blank a fixed Chinese placeholder is used that does not follow `IsEnglish`.
        /// </summary>
        public string UserDisplayName
        {
            get
            {
                if (IsAccountLoggedIn)
                {
                    return _accountSession!.Account.UserName;
                }

                return string.IsNullOrWhiteSpace(_settings.UserNickname)
                    ? "未设置昵称"
                    : _settings.UserNickname.Trim();
            }
        }

        /// <summary>
        /// The order is account email, then account phone, then the trimmed contact from settings,
        /// then a fixed Chinese placeholder.
        /// </summary>
        public string UserContactDisplayText
        {
            get
            {
                if (IsAccountLoggedIn)
                {
                    return string.IsNullOrWhiteSpace(_accountSession!.Account.Email)
                        ? _accountSession.Account.Phone
                        : _accountSession.Account.Email;
                }

                return string.IsNullOrWhiteSpace(_settings.UserContact)
                    ? "未填写联系方式"
                    : _settings.UserContact.Trim();
            }
        }

        /// <summary>
        /// When signed out, the name is the nickname or a placeholder, which are never blank. So
        /// the fallback glyph only appears when a signed-in account has a blank user name.
        /// </summary>
        public string UserAvatarText
        {
            get
            {
                var value = UserDisplayName;
                return string.IsNullOrWhiteSpace(value)
                    ? "用"
                    : value[..1];
            }
        }
        /// <summary>
        /// The UTC expiry is turned into local time before formatting. An expiry at 23:00 UTC
        /// therefore shows the following day in a time zone two hours ahead of UTC.
        /// </summary>
        public string LicenseExpiresAtDateText => _licenseState.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd");

        /// <summary>
        /// The format has two spaces between the date and the time, which matches
        /// `LicenseExpiresAtEndOfDayText`.
        /// </summary>
        public string LicenseActivatedAtDetailText => _licenseState.ActivatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd  HH:mm:ss");

        /// <summary>
        /// This formats the stored expiry instant as it is, in local time and with seconds. It does
        /// not round to a day boundary.
        /// </summary>
        public string LicenseExpiresAtEndOfDayText => _licenseState.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd  HH:mm:ss");

        /// <summary>
        /// This returns Chinese text only and does not follow `IsEnglish`.
        /// </summary>
        public string LicenseNormalStatusText => HasUsableLicense ? "正常" : "已过期";

        /// <summary>
        /// The service is called on every read, and nothing is cached in this view model.
        /// </summary>
        public string LicenseDeviceIdText => MachineFingerprintService.GetShortDeviceId();

        /// <summary>
        /// The sources are tried in order. First is a stored activation code. Next is a fixed local
        /// label for trials the server did not issue. Then a code is built from the hash. Last is a
        /// fixed sample string.
        /// </summary>
        public string LicenseCodeDisplayText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_licenseState.ActivationCode))
                {
                    return _licenseState.ActivationCode;
                }

                if (IsTrialLicense && !_licenseState.IsServerIssued)
                {
                    return "RSVH-TRIAL-LOCAL";
                }

                // The hash needs at least 12 characters so that `Substring(8, 4)` stays in range;
                // a shorter hash falls through to the sample code. For example, a non-trial hash
                // starting "abcdef123456" gives "RSVH-PRO-abcd-ef12-3456".
                if (_licenseState.ActivationCodeHash.Length >= 12)
                {
                    var hash = _licenseState.ActivationCodeHash;
                    var prefix = IsTrialLicense ? "T" : "PRO";
                    return $"RSVH-{prefix}-{hash[..4]}-{hash.Substring(4, 4)}-{hash.Substring(8, 4)}";
                }

                return IsTrialLicense ? "RSVH-T-8K2A-F7MD-P9QX" : "RSVH-PRO-8K2A-F7MD-P9QX";
            }
        }

        /// <summary>
        /// These are untranslated English status keys based only on usability and plan. Unlike
        /// `LicenseStatusDisplayText`, the device states are ignored.
        /// </summary>
        public string LicenseStatus => HasUsableLicense
            ? (IsTrialLicense ? "Trial Active" : "License Active")
            : "License Expired";

        public string LicenseStatusDisplayText
        {
            get
            {
                // The device checks come before the expiry check. An account the server reports as
                // ACTIVE therefore shows the device problem rather than "Expired" or "Active".
                if (IsCurrentDeviceBindingRequired)
                {
                    return IsEnglish ? "This device is not licensed" : "当前设备未授权";
                }

                if (HasReachedCurrentDeviceLimit)
                {
                    return IsEnglish ? "Device limit reached" : "设备名额已满";
                }

                if (!HasUsableLicense)
                {
                    return IsEnglish ? "Expired" : "已过期";
                }

                return IsTrialLicense
                    ? (IsEnglish ? "Trial active" : "试用中")
                    : (IsEnglish ? "Active" : "已激活");
            }
        }

        /// <summary>
        /// This is the same mapping as `LicenseCenterPlanTitle`, except that Yearly reads
        /// "Professional" without "PRO". The detail sentences embed this shorter form.
        /// </summary>
        public string LicensePlanDisplayText => _licenseState.Plan switch
        {
            LicensePlan.Monthly => IsEnglish ? "Monthly" : "月付版",
            LicensePlan.Yearly => IsEnglish ? "Professional" : "专业版",
            _ => IsEnglish ? "Trial" : "体验版"
        };

        /// <summary>
        /// The prices are decimal literals formatted with "0", so they print with no decimals. The
        /// unit suffixes are Chinese, and any plan other than Monthly or Yearly shows as free.
        /// </summary>
        public string LicensePriceDisplayText => _licenseState.Plan switch
        {
            LicensePlan.Monthly => $"¥{199m:0} / 月",
            LicensePlan.Yearly => $"¥{799m:0} / 年",
            _ => "免费"
        };

        public string LicenseExpiresAtDisplayText => _licenseState.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd");

        /// <summary>
        /// The result is computed directly from the expiry time, not from `HasUsableLicense`. Whole
        /// days are rounded up: 2.1 days left shows 3, 0.5 days shows the less-than-one-day text,
        /// and zero or less shows expired.
        /// </summary>
        public string LicenseRemainingDaysText
        {
            get
            {
                var remaining = _licenseState.ExpiresAtUtc - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    return IsEnglish ? "Expired" : "已过期";
                }

                return remaining.TotalDays >= 1
                    ? (IsEnglish
                        ? $"{Math.Ceiling(remaining.TotalDays)} days remaining"
                        : $"剩余 {Math.Ceiling(remaining.TotalDays)} 天")
                    : (IsEnglish ? "Less than 1 day remaining" : "剩余不足 1 天");
            }
        }

        /// <summary>
        /// The case order matches `LicenseStatusDisplayText`, with an extra offline read-only case
        /// before the normal sentence.
        /// </summary>
        public string LicenseStatusDetailText
        {
            get
            {
                if (IsCurrentDeviceBindingRequired)
                {
                    // `Math.Max(1, ...)` means a zero or negative device limit is shown as 1. For
                    // example, with 2 devices used and a limit of 0, the text reads "2/1".
                    return IsEnglish
                        ? $"Your account is active, but this computer is not bound. Devices used: {_licenseState.UsedDevices}/{Math.Max(1, _licenseState.MaxDevices)}."
                        : $"账号权益有效，但当前电脑尚未绑定。可用设备 {_licenseState.UsedDevices}/{Math.Max(1, _licenseState.MaxDevices)} 台。";
                }

                if (HasReachedCurrentDeviceLimit)
                {
                    return IsEnglish
                        ? $"Your account is active, but the device limit of {_licenseState.UsedDevices}/{Math.Max(1, _licenseState.MaxDevices)} has been reached. Remove an old device first."
                        : $"账号权益有效，但授权设备已达上限 {_licenseState.UsedDevices}/{Math.Max(1, _licenseState.MaxDevices)} 台。请先在设备管理中解除旧设备。";
                }

                if (!HasUsableLicense)
                {
                    return IsEnglish
                        ? "Your license has expired. Subscribe to Monthly or upgrade to Professional."
                        : "授权已过期，请开通月付版或升级专业版。";
                }

                // This is checked only after usability, so an expired server license shows the
                // expiry message, not the offline one.
                if (IsLicenseOfflineReadOnly)
                {
                    return IsEnglish
                        ? $"{LicensePlanDisplayText} is valid until {LicenseExpiresAtDisplayText} but has been offline for more than {_licenseState.OfflineValidationGraceDays} days. Import is read-only until you go online."
                        : $"{LicensePlanDisplayText}有效期至 {LicenseExpiresAtDisplayText}，但已连续离线超过 {_licenseState.OfflineValidationGraceDays} 天，导入功能受限，请联网登录以恢复。";
                }

                // The sentence pulls in the plan name, expiry date and remaining-days text, and
                // each of those already follows `IsEnglish`.
                return IsEnglish
                    ? $"{LicensePlanDisplayText} is valid until {LicenseExpiresAtDisplayText}; {LicenseRemainingDaysText}."
                    : $"{LicensePlanDisplayText}有效期至 {LicenseExpiresAtDisplayText}，{LicenseRemainingDaysText}。";
            }
        }

        /// <summary>
        /// Both server fields must match, ignoring case. `string.Equals` returns false when either
        /// side is null, so a license state without server data never takes this branch.
        /// </summary>
        private bool IsCurrentDeviceBindingRequired =>
            string.Equals(_licenseState.ServerStatus, "ACTIVE", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(_licenseState.DeviceAction, "BIND_REQUIRED", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This is the same ACTIVE check as binding, but paired with the device-limit action. The
        /// two actions cannot both be true, because `DeviceAction` holds only one value.
        /// </summary>
        private bool HasReachedCurrentDeviceLimit =>
            string.Equals(_licenseState.ServerStatus, "ACTIVE", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(_licenseState.DeviceAction, "DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This is evaluated against the current UTC time on each read, so it can turn false
        /// without any notification.
        /// </summary>
        public bool HasUsableLicense => _licenseState.IsActive(DateTime.UtcNow);
        /// <summary>
        /// A locally issued trial never counts as offline read-only. Only a server-issued license
        /// with the clock-rollback flag set does.
        /// </summary>
        public bool IsLicenseOfflineReadOnly => _licenseState.IsServerIssued && _licenseState.ClockRollbackDetected;

        // 导入授权：必须登录当前账号 + 有有效授权。
        public bool HasPaidImportAccess => IsAccountLoggedIn && HasUsableLicense;
        /// <summary>
        /// This delegates to `CanImportVirtualSet` for the current selection. It is computed on
        /// every read, so bindings only see changes when this name is raised.
        /// </summary>
        public bool CanImportSelectedVirtualSet => CanImportVirtualSet(SelectedVirtualSet, true);

        public bool IsLicenseDialogOpen { get => _isLicenseDialogOpen; set => SetProperty(ref _isLicenseDialogOpen, value); }

        /// <summary>
        /// The tooltip and glyph are derived from this flag, so they are raised only when
        /// `SetProperty` reports an actual change.
        /// </summary>
        public bool IsLicenseCenterMaximized
        {
            get => _isLicenseCenterMaximized;
            set
            {
                if (SetProperty(ref _isLicenseCenterMaximized, value))
                {
                    OnPropertyChanged(nameof(LicenseCenterMaximizeToolTip));
                    OnPropertyChanged(nameof(LicenseCenterMaximizeGlyph));
                }
            }
        }

        /// <summary>
        /// Both texts are fixed Chinese strings and do not follow `IsEnglish`.
        /// </summary>
        public string LicenseCenterMaximizeToolTip => IsLicenseCenterMaximized ? "还原窗口" : "全屏显示";

        public string LicenseCenterMaximizeGlyph => IsLicenseCenterMaximized ? "❐" : "□";

        /// <summary>
        /// A change raises the license code display and calls
        /// `CommandManager.InvalidateRequerySuggested`, so WPF re-checks `CanExecute` on commands
        /// that depend on the typed code.
        /// </summary>
        public string ActivationCodeInput
        {
            get => _activationCodeInput;
            set
            {
                if (SetProperty(ref _activationCodeInput, value))
                {
                    OnPropertyChanged(nameof(LicenseCodeDisplayText));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ActivationMessage { get => _activationMessage; set => SetProperty(ref _activationMessage, value); }

        /// <summary>
        /// Changing the output also prompts WPF to re-query command availability, so actions that
        /// need generated output can enable or disable.
        /// </summary>
        public string OfflineActivationCodeOutput { get => _offlineActivationCodeOutput; set { if (SetProperty(ref _offlineActivationCodeOutput, value)) CommandManager.InvalidateRequerySuggested(); } }

        public string OfflineActivationDeviceIdInput { get => _offlineActivationDeviceIdInput; set => SetProperty(ref _offlineActivationDeviceIdInput, value); }

        public string OfflineActivationMessage { get => _offlineActivationMessage; set => SetProperty(ref _offlineActivationMessage, value); }

        public string LicenseOrderMessage { get => _licenseOrderMessage; set => SetProperty(ref _licenseOrderMessage, value); }

        /// <summary>
        /// `HasLicenseOrder` is computed from this id, so it is raised here together with a command
        /// re-query whenever the id changes.
        /// </summary>
        public string CurrentLicenseOrderId { get => _currentLicenseOrderId; set { if (SetProperty(ref _currentLicenseOrderId, value)) { OnPropertyChanged(nameof(HasLicenseOrder)); CommandManager.InvalidateRequerySuggested(); } } }

        public string CurrentLicenseOrderPayUrl { get => _currentLicenseOrderPayUrl; set => SetProperty(ref _currentLicenseOrderPayUrl, value); }

        /// <summary>
        /// An id that is empty or only whitespace counts as no order.
        /// </summary>
        public bool HasLicenseOrder => !string.IsNullOrWhiteSpace(CurrentLicenseOrderId);
        public bool IsManualPaymentDialogOpen { get => _isManualPaymentDialogOpen; set => SetProperty(ref _isManualPaymentDialogOpen, value); }
        public bool IsTrialRequestDialogOpen { get => _isTrialRequestDialogOpen; set => SetProperty(ref _isTrialRequestDialogOpen, value); }
        /// <summary>
        /// The auto-close timer is stopped only when the dialog actually changes to closed. Opening
        /// the dialog does not start the timer here, and setting the same value does nothing.
        /// </summary>
        public bool IsLicenseActivationSuccessDialogOpen { get => _isLicenseActivationSuccessDialogOpen; set { if (!SetProperty(ref _isLicenseActivationSuccessDialogOpen, value)) return; if (!value) StopLicenseNoticeAutoCloseTimer(); } }
        public string LicenseActivationSuccessMessage { get => _licenseActivationSuccessMessage; set => SetProperty(ref _licenseActivationSuccessMessage, value); }
        public string LicenseNoticeTitle { get => _licenseNoticeTitle; set => SetProperty(ref _licenseNoticeTitle, value); }
        public string LicenseNoticeSubtitle { get => _licenseNoticeSubtitle; set => SetProperty(ref _licenseNoticeSubtitle, value); }
        public string LicenseNoticeIconText { get => _licenseNoticeIconText; set => SetProperty(ref _licenseNoticeIconText, value); }
        public string LicenseNoticeAccentBrush { get => _licenseNoticeAccentBrush; set => SetProperty(ref _licenseNoticeAccentBrush, value); }
        public string LicenseNoticeIconBackground { get => _licenseNoticeIconBackground; set => SetProperty(ref _licenseNoticeIconBackground, value); }
        public string LicenseNoticeIconBorderBrush { get => _licenseNoticeIconBorderBrush; set => SetProperty(ref _licenseNoticeIconBorderBrush, value); }
        public bool IsLicenseNoticeDetailVisible { get => _isLicenseNoticeDetailVisible; set => SetProperty(ref _isLicenseNoticeDetailVisible, value); }
        public string ManualPaymentPlanName { get => _manualPaymentPlanName; set => SetProperty(ref _manualPaymentPlanName, value); }
        public string ManualPaymentAmountText { get => _manualPaymentAmountText; set => SetProperty(ref _manualPaymentAmountText, value); }
        public string ManualPaymentOrderId { get => _manualPaymentOrderId; set => SetProperty(ref _manualPaymentOrderId, value); }
        /// <summary>
        /// Resource images are chosen by `_manualPaymentPlan` through WPF pack URIs. Every plan
        /// except Yearly, including Trial, uses the monthly image.
        /// </summary>
        public string ManualPaymentQrImage => _manualPaymentPlan == LicensePlan.Yearly ? "pack://application:,,,/Resources/WechatPaymentQrYearly.png" : "pack://application:,,,/Resources/WechatPaymentQrMonthly.png";
        public string ManualPaymentSupportContact => "SUPPORT-CONTACT-01";
        /// <summary>
        /// The three per-plan flags and the three button texts are computed from this flag and
        /// `_creatingLicenseOrderPlan`, and this setter is the only place here that raises them.
        /// `_creatingLicenseOrderPlan` therefore needs to hold the intended plan before this flag
        /// changes, or the buttons read the old plan.
        /// </summary>
        public bool IsCreatingLicenseOrder { get => _isCreatingLicenseOrder; set { if (SetProperty(ref _isCreatingLicenseOrder, value)) { OnPropertyChanged(nameof(IsCreatingTrialLicenseOrder)); OnPropertyChanged(nameof(IsCreatingMonthlyLicenseOrder)); OnPropertyChanged(nameof(IsCreatingYearlyLicenseOrder)); OnPropertyChanged(nameof(PurchaseTrialButtonText)); OnPropertyChanged(nameof(PurchaseMonthlyButtonText)); OnPropertyChanged(nameof(PurchaseYearlyButtonText)); CommandManager.InvalidateRequerySuggested(); } } }
        /// <summary>
        /// The three per-plan flags compare the same field against different plans, so at most one
        /// of them is true at a time.
        /// </summary>
        public bool IsCreatingTrialLicenseOrder => IsCreatingLicenseOrder && _creatingLicenseOrderPlan == LicensePlan.Trial;
        public bool IsCreatingMonthlyLicenseOrder => IsCreatingLicenseOrder && _creatingLicenseOrderPlan == LicensePlan.Monthly;
        public bool IsCreatingYearlyLicenseOrder => IsCreatingLicenseOrder && _creatingLicenseOrderPlan == LicensePlan.Yearly;
        /// <summary>
        /// Only the button for the plan being created shows the in-progress text. The others keep
        /// their normal labels, which are Chinese only.
        /// </summary>
        public string PurchaseTrialButtonText => IsCreatingTrialLicenseOrder ? "正在申请..." : "申请试用";
        public string PurchaseMonthlyButtonText => IsCreatingMonthlyLicenseOrder ? "正在创建订单..." : "立即订阅";
        public string PurchaseYearlyButtonText => IsCreatingYearlyLicenseOrder ? "正在创建订单..." : "立即购买";
    }
#pragma warning restore CS0067
}
