/*
 * Exposes a license record and a login flag to a bound view as plan flags and Chinese display
 * strings. Callers push new state through Update. Every derived property is computed on read from
 * the two backing fields, so each change must be followed by change notifications for the derived
 * names, which RaiseStatePropertiesChanged sends. Each command only invokes the callback given to
 * the constructor and does nothing when that callback is null.
 */
using System;
using System.Windows.Input;
using evvoVel.Core;
using evvoVel.Models;

namespace evvoVel.ViewModels
{
    public sealed class LicenseViewModel : ViewModelBase
    {
        private LicenseInfo _licenseInfo;

        private bool _isLogin;

        public LicenseViewModel(
            LicenseInfo? licenseInfo = null,
            bool isLogin = false,
            Action? loginAction = null,
            Action? registerAction = null,
            Action? upgradeAction = null,
            Action? manageLicenseAction = null)
        {
            // A missing license becomes a new LicenseInfo, so the getters below can dereference
            // LicenseInfo without null checks.
            _licenseInfo = licenseInfo ?? new LicenseInfo();
            _isLogin = isLogin;
            LoginCommand = new RelayCommand(_ => loginAction?.Invoke());
            RegisterCommand = new RelayCommand(_ => registerAction?.Invoke());
            UpgradeCommand = new RelayCommand(_ => upgradeAction?.Invoke());
            ManageLicenseCommand = new RelayCommand(_ => manageLicenseAction?.Invoke());
        }

        public LicenseInfo LicenseInfo
        {
            get => _licenseInfo;
            private set
            {
                if (SetProperty(ref _licenseInfo, value))
                {
                    RaiseStatePropertiesChanged();
                }
            }
        }

        public bool IsLogin
        {
            get => _isLogin;
            private set
            {
                if (SetProperty(ref _isLogin, value))
                {
                    RaiseStatePropertiesChanged();
                }
            }
        }

        public bool IsLoggedOut => !IsLogin;

        /// <summary>
        /// This is true only when logged in and the plan is Trial or Free, ignoring case. When
        /// logged out, IsFreePlan and IsPaidPlan are both false.
        /// </summary>
        public bool IsFreePlan => IsLogin
            && (string.Equals(LicenseInfo.Plan, "Trial", StringComparison.OrdinalIgnoreCase)
                || string.Equals(LicenseInfo.Plan, "Free", StringComparison.OrdinalIgnoreCase));

        public bool IsPaidPlan => IsLogin && !IsFreePlan;

        public string UserName => string.IsNullOrWhiteSpace(LicenseInfo.UserName)
            ? "当前用户"
            : LicenseInfo.UserName;

        /// <summary>
        /// Any plan other than PRO or MONTHLY, including Trial and Free, falls through to the
        /// default label.
        /// </summary>
        public string PlanDisplayName => LicenseInfo.Plan.ToUpperInvariant() switch
        {
            "PRO" => "专业版",
            "MONTHLY" => "月付版",
            _ => "体验版"
        };

        public string StatusDisplayText => LicenseInfo.IsActive ? "已激活" : "已过期";

        /// <summary>
        /// DateTime.MinValue counts as having no expiry date and is shown as a dash.
        /// </summary>
        public string ExpireDateText => LicenseInfo.ExpireDate == DateTime.MinValue
            ? "-"
            : LicenseInfo.ExpireDate.ToLocalTime().ToString("yyyy-MM-dd");

        /// <summary>
        /// Both values are clamped, so a DeviceCount of -2 with a MaxDevice of 0 shows as "0 / 1".
        /// </summary>
        public string DeviceCountText => $"{Math.Max(0, LicenseInfo.DeviceCount)} / {Math.Max(1, LicenseInfo.MaxDevice)}";

        public string LicenseTypeText => LicenseInfo.Plan.ToUpperInvariant() switch
        {
            "PRO" => "年度授权",
            "MONTHLY" => "月度授权",
            _ => "体验版"
        };

        public ICommand LoginCommand { get; }

        public ICommand RegisterCommand { get; }

        public ICommand UpgradeCommand { get; }

        public ICommand ManageLicenseCommand { get; }

        public void Update(bool isLogin, LicenseInfo licenseInfo)
        {
            // This writes the backing field directly, bypassing the IsLogin setter, so IsLogin is
            // announced explicitly below.
            _isLogin = isLogin;
            LicenseInfo = licenseInfo ?? throw new ArgumentNullException(nameof(licenseInfo));
            OnPropertyChanged(nameof(IsLogin));
            // These notifications are raised even when the same license object is passed. In that
            // case SetProperty returns false, and a change to the login state alone would
            // otherwise leave the derived properties stale.
            RaiseStatePropertiesChanged();
        }

        /// <summary>
        /// This lists every derived property. A new computed property must be added here, or the
        /// view will not refresh it.
        /// </summary>
        private void RaiseStatePropertiesChanged()
        {
            OnPropertyChanged(nameof(IsLoggedOut));
            OnPropertyChanged(nameof(IsFreePlan));
            OnPropertyChanged(nameof(IsPaidPlan));
            OnPropertyChanged(nameof(UserName));
            OnPropertyChanged(nameof(PlanDisplayName));
            OnPropertyChanged(nameof(StatusDisplayText));
            OnPropertyChanged(nameof(ExpireDateText));
            OnPropertyChanged(nameof(DeviceCountText));
            OnPropertyChanged(nameof(LicenseTypeText));
        }
    }
}
