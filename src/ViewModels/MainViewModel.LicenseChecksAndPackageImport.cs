/*
 * Gates scene imports behind account login, license validity, online-validation and trial-quota
 * checks, and imports scene-library files into the local template folder. License state lives in
 * _licenseState: the server refresh, order and device-binding paths replace it, save it and then
 * call RefreshLicenseBindings, which re-raises every derived display property and re-queries
 * command state. Import commands run EnsureCalneRelImportAccess or EnsurePaidImportAccess first,
 * and CanImportVirtualSet mirrors those checks for button enablement. The package import routes
 * each picked file by extension: keys are activated, archives are unpacked to a temp folder (key
 * first, then each .rsvs), and .rsvs or .oblevik files are copied into the library before a
 * rescan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.Views.Dialog;

namespace evvoVel.ViewModels
{
	public partial class MainViewModel : ViewModelBase, IDisposable
	{
		/// <summary>
		/// Fills the shared notice dialog's bound properties and opens it. isWarning switches the
		/// icon glyph and the three colour strings together, so the warning and success looks never
		/// mix. Each call restarts the auto-close countdown.
		/// </summary>
		private void ShowLicenseNotice(string title, string subtitle, string message, bool isWarning = false, bool showLicenseDetail = true)
		{
			LicenseNoticeTitle = title;
			LicenseNoticeSubtitle = subtitle;
			LicenseActivationSuccessMessage = message;
			LicenseNoticeIconText = isWarning ? "!" : "\u2713";
			LicenseNoticeAccentBrush = (isWarning ? "#F79009" : "#12B76A");
			LicenseNoticeIconBackground = (isWarning ? "#FFF7ED" : "#EAFBF2");
			LicenseNoticeIconBorderBrush = (isWarning ? "#F8D8BD" : "#BDEAD2");
			IsLicenseNoticeDetailVisible = showLicenseDetail;
			IsLicenseActivationSuccessDialogOpen = true;
			StartLicenseNoticeAutoCloseTimer();
		}

		/// <summary>
		/// A default CreatedAtUtc only triggers a warning log. Registration is still treated as
		/// successful and the announcement refresh still starts.
		/// </summary>
		private void OnAccountRegistrationSucceeded(AccountSession session)
		{
			if (session.Account.CreatedAtUtc == default(DateTime))
			{
				AppendLog("WARN", "注册成功但账号创建时间缺失，定向公告可能需要下次刷新才会显示。");
			}
			AppendLog("SUCCESS", $"账号注册成功：{session.Account.UserName}（{session.Account.Email}）。");
			RefreshAnnouncementAsync();
		}

		/// <summary>
		/// Stopping first guarantees only one timer is ticking. A second notice shown while one is
		/// open resets the countdown rather than adding a second timer.
		/// </summary>
		private void StartLicenseNoticeAutoCloseTimer()
		{
			StopLicenseNoticeAutoCloseTimer();
			// The countdown is in whole seconds, one per tick. With LicenseNoticeAutoCloseSeconds
			// at 5, the dialog closes on the fifth tick, about five seconds after it opens.
			_licenseNoticeAutoCloseRemainingSeconds = LicenseNoticeAutoCloseSeconds;
			DispatcherTimer dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal)
			{
				Interval = TimeSpan.FromSeconds(1.0)
			};
			dispatcherTimer.Tick += OnLicenseNoticeAutoCloseTimerTick;
			dispatcherTimer.Start();
			_licenseNoticeAutoCloseTimer = dispatcherTimer;
		}

		/// <summary>
		/// Unhooking Tick as well as stopping keeps a discarded timer from calling back into this
		/// view model. The method is a no-op when no timer exists.
		/// </summary>
		private void StopLicenseNoticeAutoCloseTimer()
		{
			if (_licenseNoticeAutoCloseTimer != null)
			{
				_licenseNoticeAutoCloseTimer.Stop();
				_licenseNoticeAutoCloseTimer.Tick -= OnLicenseNoticeAutoCloseTimerTick;
				_licenseNoticeAutoCloseTimer = null;
				_licenseNoticeAutoCloseRemainingSeconds = 0;
			}
		}

		/// <summary>
		/// Uses &lt;= 0 rather than == 0, so a countdown starting at zero or below still closes the
		/// dialog on the first tick.
		/// </summary>
		private void OnLicenseNoticeAutoCloseTimerTick(object? sender, EventArgs e)
		{
			_licenseNoticeAutoCloseRemainingSeconds--;
			if (_licenseNoticeAutoCloseRemainingSeconds <= 0)
			{
				IsLicenseActivationSuccessDialogOpen = false;
			}
		}

		/// <summary>
		/// Every plan other than Monthly is labelled as the pro version. The "0.##" format drops
		/// trailing zeros: 29.90 shows as ¥29.9 and 30 shows as ¥30.
		/// </summary>
		private void ShowManualPaymentDialog(LicensePlan plan, string orderId, decimal amount)
		{
			_manualPaymentPlan = plan;
			ManualPaymentPlanName = ((plan == LicensePlan.Monthly) ? "月付版" : "专业版");
			ManualPaymentAmountText = $"¥{amount:0.##}";
			ManualPaymentOrderId = orderId;
			// Raised by hand after _manualPaymentPlan is stored, so the bound QR image is read
			// again for the new plan.
			OnPropertyChanged("ManualPaymentQrImage");
		}

		/// <summary>
		/// With no pending order, this either re-validates an existing server-issued license or
		/// only reports that there is nothing to refresh. With a pending order, it polls that order
		/// and applies it once the server has issued it.
		/// </summary>
		private async Task OnRefreshLicenseOrderAsync()
		{
			if (string.IsNullOrWhiteSpace(CurrentLicenseOrderId))
			{
				if (_licenseState.IsServerIssued && !string.IsNullOrWhiteSpace(_licenseState.LicenseId))
				{
					LicenseOrderMessage = "正在校验当前授权状态...";
					ActivationMessage = LicenseOrderMessage;
					// A logged-in account syncs its entitlements with the account token. Without
					// login, only the current license is validated.
					LicenseActivationResult licenseActivationResult = ((!IsAccountLoggedIn) ? (await _licenseService.ValidateCurrentAsync(LicenseServerUrl, VersionText)) : (await _licenseService.SyncEntitlementsAsync(LicenseServerUrl, _accountSession.Token, VersionText)));
					LicenseActivationResult licenseActivationResult2 = licenseActivationResult;
					// A returned State replaces the local one even when Success is false, so the
					// UI shows the server's view. The timestamp and save happen only on success.
					if (licenseActivationResult2.State != null)
					{
						_licenseState = licenseActivationResult2.State;
						if (licenseActivationResult2.Success)
						{
							_licenseState.LastValidatedAtUtc = DateTime.UtcNow;
							_licenseService.Save(_licenseState);
						}
						RefreshLicenseBindings();
					}
					LicenseOrderMessage = licenseActivationResult2.Message;
					ActivationMessage = licenseActivationResult2.Message;
					AppendLog(licenseActivationResult2.Success ? "INFO" : "WARN", licenseActivationResult2.Message);
				}
				else
				{
					LicenseOrderMessage = "当前没有待刷新的订单。";
					ActivationMessage = LicenseOrderMessage;
				}
				return;
			}
			LicenseOrderMessage = "正在刷新订单状态...";
			ActivationMessage = LicenseOrderMessage;
			// CancellationToken.None means this poll cannot be cancelled from here. It uses the
			// access token stored when the order was created.
			LicenseActivationResult licenseActivationResult3 = await _licenseService.RefreshOrderAsync(CurrentLicenseOrderId, _currentLicenseOrderAccessToken, LicenseServerUrl, CancellationToken.None);
			LicenseOrderMessage = licenseActivationResult3.Message;
			ActivationMessage = licenseActivationResult3.Message;
			if (!licenseActivationResult3.Success || licenseActivationResult3.State == null)
			{
				AppendLog("WARN", "刷新授权订单失败：" + licenseActivationResult3.Message);
			}
			else
			{
				await ApplyIssuedOrderAsync(licenseActivationResult3);
			}
		}

		/// <summary>
		/// Does nothing when the result has no State. Otherwise it persists the issued license,
		/// clears the pending order and then tries to bind this device.
		/// </summary>
		private async Task ApplyIssuedOrderAsync(LicenseActivationResult result)
		{
			if (result.State != null)
			{
				_licenseState = result.State;
				_licenseState.LastValidatedAtUtc = DateTime.UtcNow;
				_licenseService.Save(_licenseState);
				// Clearing the order id, pay URL and access token makes the next refresh take the
				// validate-or-sync branch instead of polling the finished order again.
				CurrentLicenseOrderId = string.Empty;
				CurrentLicenseOrderPayUrl = string.Empty;
				_currentLicenseOrderAccessToken = string.Empty;
				LicenseOrderMessage = result.Message;
				ActivationMessage = result.Message;
				RefreshLicenseBindings();
				AppendLog("SUCCESS", result.Message);
				// Binding needs an account session that is still valid right now. An expired or
				// absent session skips binding, and the issued license is still kept.
				if (_accountSession?.IsValid(DateTime.UtcNow) == true)
				{
					await EnsureCurrentDeviceBoundAsync(_accountSession!.Token, 4);
				}
			}
		}

		/// <summary>
		/// Tries up to retryCount binds, with at least one attempt even when retryCount is zero or
		/// negative. The wait grows linearly between attempts: with 4 attempts the waits are 750,
		/// 1500 and 2250 ms, and no wait follows the last attempt.
		/// </summary>
		private async Task<bool> EnsureCurrentDeviceBoundAsync(string accountToken, int retryCount, CancellationToken cancellationToken = default(CancellationToken))
		{
			int attempt = 1;
			while (attempt <= Math.Max(1, retryCount))
			{
				cancellationToken.ThrowIfCancellationRequested();
				LicenseDeviceBindingResult licenseDeviceBindingResult = await _licenseService.BindDeviceAsync(LicenseServerUrl, accountToken, cancellationToken);
				AppendLog(licenseDeviceBindingResult.Success ? "SUCCESS" : "WARN", $"自动绑定当前设备（{attempt}/{retryCount}）：{licenseDeviceBindingResult.Message}");
				// A failed call that still reports DeviceBound counts as done, because the device
				// is bound either way. Entitlements are then re-synced so device counts and status
				// match the server.
				if (licenseDeviceBindingResult.Success || licenseDeviceBindingResult.DeviceBound)
				{
					LicenseActivationResult licenseActivationResult = await _licenseService.SyncEntitlementsAsync(LicenseServerUrl, accountToken, VersionText, cancellationToken);
					if (licenseActivationResult.State != null)
					{
						_licenseState = licenseActivationResult.State;
						_licenseState.LastValidatedAtUtc = DateTime.UtcNow;
						_licenseService.Save(_licenseState);
						RefreshLicenseBindings();
					}
					// Returns true if either the synced state or the binding response says the
					// device is bound. It returns false only after all attempts fail.
					return _licenseState.DeviceBound || licenseDeviceBindingResult.DeviceBound;
				}
				if (attempt < retryCount)
				{
					await Task.Delay(TimeSpan.FromMilliseconds(750 * attempt), cancellationToken);
				}
				attempt++;
			}
			return false;
		}

		private void CloseLicenseCenter()
		{
			IsLicenseDialogOpen = false;
			IsLicenseCenterMaximized = false;
		}

		/// <summary>
		/// The checks run in a fixed order. An expired offline authorization blocks first, even if
		/// HasUsableLicense would pass. After that come a usable license, a missing device binding,
		/// a full device quota and, last, the general expired-license prompt. Each failing branch
		/// shows its own message and returns false.
		/// </summary>
		private bool EnsureUsableLicense()
		{
			if (_licenseState.IsOfflineAuthorization)
			{
				// A null OfflineAuthorizedUntilUtc means no offline deadline is enforced here, and
				// the method falls through to the normal checks.
				DateTime? offlineAuthorizedUntilUtc = _licenseState.OfflineAuthorizedUntilUtc;
				if (offlineAuthorizedUntilUtc.HasValue)
				{
					DateTime dateTime = _licenseState.OfflineAuthorizedUntilUtc!.Value;
					if (dateTime <= DateTime.UtcNow)
					{
						string text = $"离线使用权限已于 {dateTime.ToLocalTime():yyyy年MM月dd日 HH时mm分} 到期。请恢复网络服务器，或联系管理员调整离线有效时间。";
						ShowAppMessageBox(text, "离线使用权限已到期", MessageBoxButton.OK, MessageBoxImage.Information);
						return false;
					}
				}
			}
			if (HasUsableLicense)
			{
				return true;
			}
			ActivationMessage = LicenseStatusDetailText;
			if (IsCurrentDeviceBindingRequired)
			{
				AppendLog("WARN", "当前电脑尚未绑定授权，已打开授权管理。");
				CloseLicenseCenter();
				ShowAppMessageBox("账号权益有效，但当前电脑尚未绑定设备。请在设备管理中绑定当前电脑后再继续。", "当前设备未授权", MessageBoxButton.OK, MessageBoxImage.Information);
				return false;
			}
			if (HasReachedCurrentDeviceLimit)
			{
				AppendLog("WARN", "授权设备数量已达上限，已打开授权管理。");
				CloseLicenseCenter();
				// MaxDevices is clamped to at least 1 for display. A stored 0 therefore reads as
				// "N/1" rather than "N/0".
				string text2 = $"当前账号已绑定 {_licenseState.UsedDevices}/{Math.Max(1, _licenseState.MaxDevices)} 台设备。请先解除旧设备授权，再绑定本机。";
				ShowAppMessageBox(text2, "设备名额已满", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}
			AppendLog("WARN", "授权已过期，显示续费提醒。");
			CloseLicenseCenter();
			string text3 = $"你的授权已于 {_licenseState.ExpiresAtUtc.ToLocalTime():yyyy年MM月dd日} 到期，暂时无法导入场景。请续费启航版或升级专业版后继续使用。";
			// Only the Yes result, the "view plans" button, opens the pricing page. Every other
			// choice leaves the user where they were.
			MessageBoxResult messageBoxResult = ShowAppMessageBox(text3, "授权已过期", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, "查看套餐", "取消");
			CloseLicenseCenter();
			if (messageBoxResult == MessageBoxResult.Yes)
			{
				OpenPricingPage();
			}
			return false;
		}

		/// <summary>
		/// The order matters: login is checked before the license, and the license before the
		/// offline read-only limit. Each step may open its own prompt, and later steps never run
		/// after an earlier one fails.
		/// </summary>
		private bool EnsurePaidImportAccess()
		{
			if (!EnsureAccountLogin())
			{
				return false;
			}
			if (!EnsureUsableLicense())
			{
				return false;
			}
			return EnsureOnlineValidationAccess();
		}

		/// <summary>
		/// Blocks imports and exports once the license has been offline longer than its grace
		/// period. It only sets a message and a log entry, with no dialog.
		/// </summary>
		private bool EnsureOnlineValidationAccess()
		{
			if (IsLicenseOfflineReadOnly)
			{
				ActivationMessage = $"当前授权已连续离线超过 {_licenseState.OfflineValidationGraceDays} 天，导入与导出功能已受限。请联网登录以恢复完整功能。";
				CloseLicenseCenter();
				AppendLog("WARN", $"操作被拒绝：授权离线超过 {_licenseState.OfflineValidationGraceDays} 天。");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Like EnsurePaidImportAccess, but it also needs a scene. Cloud scenes must already be
		/// downloaded, and the trial daily quota applies unless the caller passes false for
		/// enforceTrialImportLimit.
		/// </summary>
		private bool EnsureCalneRelImportAccess(VirtualSet? item, bool enforceTrialImportLimit = true)
		{
			if (!EnsureAccountLogin())
			{
				return false;
			}
			if (!EnsureUsableLicense())
			{
				return false;
			}
			// The null check comes after the login and license checks, so a missing selection
			// still shows the login or renewal prompts first.
			if (item == null)
			{
				return false;
			}
			if (!EnsureOnlineValidationAccess())
			{
				return false;
			}
			if (item.IsCloudScene && !item.IsCloudSceneDownloaded)
			{
				ActivationMessage = "该云端场景尚未下载，请先下载到本地后再导入。";
				AppendLog("INFO", "云端场景尚未下载：" + item.Name);
				return false;
			}
			if (enforceTrialImportLimit && _licenseState.Plan == LicensePlan.Trial)
			{
				if (GetTrialRemainingImportCount() <= 0)
				{
					ActivationMessage = $"体验版今日 {5} 次场景导入额度已用完，请明日再试，或开通月付版/专业版享受无限导入。";
					CloseLicenseCenter();
					AppendLog("WARN", "体验版今日导入额度已用完：" + item.Name);
					// The modal gets the literal 5 for both the used and the total count, because
					// this branch runs only when nothing remains.
					if (evvoVel.Views.Dialog.TrialLimitModal.Show(Application.Current?.MainWindow, 5, 5) == TrialLimitModalResult.Upgrade)
					{
						OpenPricingPage();
					}
					return false;
				}
			}
			return true;
		}

		private bool CanImportVirtualSet(VirtualSet? item, bool enforceTrialImportLimit = true)
		{
			// Side-effect-free mirror of EnsureCalneRelImportAccess used for command enablement. Keep
			// its conditions in step with that method, or buttons will enable actions the check
			// then rejects.
			return item != null && IsAccountLoggedIn && HasUsableLicense && !IsLicenseOfflineReadOnly && (!item.IsCloudScene || item.IsCloudSceneDownloaded) && (!enforceTrialImportLimit || _licenseState.Plan != LicensePlan.Trial || GetTrialRemainingImportCount() > 0);
		}

		/// <summary>
		/// When not logged in, it closes every other menu and panel, then opens the user menu on
		/// the login section, so only the login view is showing.
		/// </summary>
		private bool EnsureAccountLogin()
		{
			if (IsAccountLoggedIn)
			{
				return true;
			}
			CloseLicenseCenter();
			IsNotificationCenterOpen = false;
			IsSettingsQuickMenuOpen = false;
			IsSettingsMenuOpen = false;
			IsHelpMenuOpen = false;
			IsHelpCenterOpen = false;
			AccountCenterViewModel.SelectSection("login");
			IsUserMenuOpen = true;
			AppendLog("INFO", "未登录账号，已直接打开登录页面。");
			return false;
		}

		/// <summary>
		/// Prefers the logged-in account id and falls back to the license's customer id. The local
		/// count uses a limit of 5.
		/// </summary>
		private int GetTrialRemainingImportCount()
		{
			string accountId = _accountSession?.Account.AccountId ?? _licenseState.CustomerId;
			int count = _trialImportUsageService.GetRemainingImportCount(accountId, 5);
			// When the license is server-issued with a positive daily limit, the smaller of the
			// local and server counts wins. For example, 3 left locally and 1 left on the server
			// gives 1.
			if (!_licenseState.IsServerIssued || _licenseState.DailyImportLimit <= 0)
			{
				return count;
			}
			return Math.Min(count, _licenseState.RemainingImportsToday);
		}

		/// <summary>
		/// Counts an import only for a logged-in trial user with a usable license. Any exception
		/// while recording is logged as a warning and not rethrown, so a finished import is never
		/// reported as failed.
		/// </summary>
		private void RecordSuccessfulTrialImport()
		{
			if (_licenseState.Plan != LicensePlan.Trial || !IsAccountLoggedIn || !HasUsableLicense)
			{
				return;
			}
			try
			{
				string accountId = _accountSession?.Account.AccountId ?? _licenseState.CustomerId;
				int remainingImportCount = _trialImportUsageService.RecordSuccessfulImport(accountId, 5);
				ActivationMessage = ((remainingImportCount > 0) ? $"体验版今日还可导入 {remainingImportCount} 次场景。" : $"体验版今日 {5} 次场景导入额度已用完，请明日再试或升级会员。");
				AppendLog("INFO", $"体验版今日剩余导入次数：{remainingImportCount}/{5}");
				// Cloud usage is recorded only for server-issued licenses, so the server's
				// RemainingImportsToday can tighten the local count.
				if (_accountSession != null && _licenseState.IsServerIssued)
				{
					RecordCloudUsageAsync(_accountSession!.Token);
				}
				// Raising CanImportSelectedVirtualSet and invalidating requery makes import
				// buttons disable right away when the quota reaches zero.
				OnPropertyChanged("CanImportSelectedVirtualSet");
				CommandManager.InvalidateRequerySuggested();
			}
			catch (Exception ex)
			{
				AppendLog("WARN", "体验版导入次数保存失败：" + ex.Message);
			}
		}

		/// <summary>
		/// Each call sends a fresh GUID as the usage identifier. A null response leaves the local
		/// limit as the only guard.
		/// </summary>
		private async Task RecordCloudUsageAsync(string accountToken)
		{
			LicenseEntitlementUsageResponse licenseEntitlementUsageResponse = await _licenseService.RecordEntitlementUsageAsync(LicenseServerUrl, accountToken, "scene_import", Guid.NewGuid().ToString("N"));
			if (licenseEntitlementUsageResponse == null)
			{
				AppendLog("WARN", "云端体验次数记录失败，将继续保留本地限制。 ");
			}
			else
			{
				// This updates only the in-memory state and does not save it.
				// GetTrialRemainingImportCount then takes the minimum against this value.
				_licenseState.RemainingImportsToday = licenseEntitlementUsageResponse.RemainingImportsToday;
				OnPropertyChanged("CanImportSelectedVirtualSet");
			}
		}

		/// <summary>
		/// Call this after any change to _licenseState. It re-applies persistence from the current
		/// active flag, raises every license-derived property, rebuilds both license page models
		/// and re-queries command enablement.
		/// </summary>
		private void RefreshLicenseBindings()
		{
			SceneAccessService.RefreshAsync(_licenseServerUrl, _accountSession, false);
			OnPropertyChanged("PremiumQuotaText");
			OnPropertyChanged("PremiumQuotaGuidance");
			OnPropertyChanged("IsPremiumQuotaVisible");
			bool active = _licenseState.IsActive(DateTime.UtcNow);
			ApplyLicensePersistenceState(active);
			OnPropertyChanged("LicenseStatus");
			OnPropertyChanged("LicenseStatusDisplayText");
			OnPropertyChanged("LicensePlanDisplayText");
			OnPropertyChanged("TopVersionText");
			OnPropertyChanged("LicensePriceDisplayText");
			OnPropertyChanged("LicenseExpiresAtDisplayText");
			OnPropertyChanged("LicenseCenterPlanTitle");
			OnPropertyChanged("LicenseCenterPlanBadge");
			OnPropertyChanged("HomeLicensePlanDisplayText");
			OnPropertyChanged("HomeLicenseStatusDisplayText");
			OnPropertyChanged("AccountPlanGlowTier");
			OnPropertyChanged("LicenseExpiresAtDateText");
			OnPropertyChanged("LicenseActivatedAtDetailText");
			OnPropertyChanged("LicenseExpiresAtEndOfDayText");
			OnPropertyChanged("LicenseNormalStatusText");
			OnPropertyChanged("LicenseDeviceIdText");
			OnPropertyChanged("LicenseCodeDisplayText");
			OnPropertyChanged("LicenseRemainingDaysText");
			OnPropertyChanged("LicenseStatusDetailText");
			OnPropertyChanged("HasUsableLicense");
			OnPropertyChanged("HasPaidImportAccess");
			OnPropertyChanged("CanImportSelectedVirtualSet");
			UpdateLicensePageViewModel();
			AccountCenterViewModel.UpdateLicense(BuildLicenseInfo());
			ActivationMessage = LicenseStatusDetailText;
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Workspace and mount persistence follow the active flag on every call. Cleanup and the
		/// warning log run only on the first call, or when the flag changes, and only when the
		/// license is inactive.
		/// </summary>
		private void ApplyLicensePersistenceState(bool active)
		{
			// Despite its name, isInitialized is true on the first call or when the flag flips.
			// For example, active→inactive triggers cleanup once, and a later refresh that is
			// still inactive does not.
			bool isInitialized = !_licensePersistenceStateInitialized || _licensePersistenceActive != active;
			_licensePersistenceStateInitialized = true;
			_licensePersistenceActive = active;
			_workspaceManager.SetPersistenceEnabled(active);
			OblevikMountRegistry.Shared.SetPersistenceEnabled(active);
			if (isInitialized && !active)
			{
				SecureMountHostService.UnregisterAutoStart();
				AppendLog("WARN", "会员授权已到期，受保护场景虚拟盘和缓存已清理。请重新激活后继续使用。");
			}
		}

		/// <summary>
		/// Maps the plan enum to the strings the license views expect: Monthly→"Monthly",
		/// Yearly→"Pro", and anything else→"Trial". Device counts are clamped to at least 0 used
		/// and at least 1 maximum.
		/// </summary>
		private LicenseInfo BuildLicenseInfo()
		{
			string plan = ((_licenseState.Plan == LicensePlan.Monthly) ? "Monthly" : ((_licenseState.Plan != LicensePlan.Yearly) ? "Trial" : "Pro"));
			return new LicenseInfo
			{
				LicenseId = _licenseState.LicenseId,
				UserName = ((IsAccountLoggedIn) ? _accountSession!.Account.UserName : UserDisplayName),
				Plan = plan,
				IsActive = _licenseState.IsActive(DateTime.UtcNow),
				ServerStatus = _licenseState.ServerStatus,
				DeviceAction = _licenseState.DeviceAction,
				DeviceBound = _licenseState.DeviceBound,
				ExpireDate = _licenseState.ExpiresAtUtc,
				ActivatedAt = _licenseState.ActivatedAtUtc,
				DeviceCount = Math.Max(0, _licenseState.UsedDevices),
				MaxDevice = Math.Max(1, _licenseState.MaxDevices),
				CurrentDeviceId = MachineFingerprintService.GetShortDeviceId(),
				CurrentDeviceName = Environment.MachineName
			};
		}

		private void UpdateLicensePageViewModel()
		{
			LicensePageViewModel.Update(IsAccountLoggedIn, BuildLicenseInfo());
		}

		/// <summary>
		/// Removes every recent record whose name matches case-insensitively and saves the list.
		/// The filter cache is invalidated before the home collections and the current filter are
		/// rebuilt.
		/// </summary>
		private void OnRemoveRecentScene(object? parameter)
		{
			if (parameter is VirtualSet virtualSet)
			{
				_recentRecords.RemoveAll((RecentVirtualSetRecord record) => string.Equals(record.Name, virtualSet.Name, StringComparison.OrdinalIgnoreCase));
				virtualSet.LastUsedAt = null;
				_recentUsageService.Save(_recentRecords);
				InvalidateSceneFilterCache();
				RefreshHomeCollections();
				ApplyCurrentFilter();
				AppendLog("INFO", "已从最近使用移除：" + virtualSet.Name);
			}
		}

		/// <summary>
		/// Lets the user pick several library files and imports each one independently. A failing
		/// file adds one to the failed count and the loop moves on. The library is rescanned only
		/// when at least one scene was imported or a key was activated.
		/// </summary>
		private async Task OnImportEncryptedPackageAsync()
		{
			OpenFileDialog openFileDialog = new OpenFileDialog
			{
				Title = "一键导入场景库",
				Filter = "场景库文件 (*.zip;*.rsvs;*.oblevik)|*.zip;*.rsvs;*.oblevik|一键导出场景库 (*.zip)|*.zip|RSVS 场景包 (*.rsvs)|*.rsvs|OBLEVIK 分类包 (*.oblevik)|*.oblevik|所有文件 (*.*)|*.*",
				CheckFileExists = true,
				Multiselect = true
			};
			if (!openFileDialog.ShowDialog(Application.Current.MainWindow).GetValueOrDefault())
			{
				return;
			}
			string libraryPath = EnsureSceneTemplatesImportPath();
			int imported = 0;
			int skipped = 0;
			int failed = 0;
			int activatedKeys = 0;
			// The mutation bracket is closed in finally, so it ends even if an import throws past
			// the per-file catch.
			BeginManagedLibraryMutation();
			try
			{
				// Duplicate selections that differ only in letter case are imported once.
				foreach (string sourcePath in openFileDialog.FileNames.Distinct(StringComparer.OrdinalIgnoreCase))
				{
					try
					{
						SceneLibraryImportResult sceneLibraryImportResult = await ImportSceneLibrarySourceAsync(sourcePath, libraryPath);
						imported += sceneLibraryImportResult.Imported;
						skipped += sceneLibraryImportResult.Skipped;
						failed += sceneLibraryImportResult.Failed;
						activatedKeys += sceneLibraryImportResult.ActivatedKeys;
					}
					catch (Exception ex)
					{
						failed++;
						AppendLog("ERROR", $"导入场景库失败：{Path.GetFileName(sourcePath)} ({BuildEncryptedPackageFailureMessage(ex)})");
					}
				}
			}
			finally
			{
				EndManagedLibraryMutation();
			}
			// The activated-key count appears in the summary only when it is positive.
			string activatedKeysSuffix = ((activatedKeys <= 0) ? string.Empty : $" / 已激活密钥 {activatedKeys}");
			AppendLog("INFO", $"场景库导入完成：成功 {imported} / 跳过 {skipped} / 失败 {failed}{activatedKeysSuffix}");
			if (imported > 0 || activatedKeys > 0)
			{
				await ScanVirtualSetsAsync("导入场景库后刷新");
			}
		}

		/// <summary>
		/// Dispatches on the file extension, ignoring case. .rsvkey files are still handled even
		/// though the dialog only offers them under the all-files filter. Any other extension
		/// throws, and the caller counts that as a failure.
		/// </summary>
		private async Task<SceneLibraryImportResult> ImportSceneLibrarySourceAsync(string sourcePath, string libraryPath)
		{
			string extension = Path.GetExtension(sourcePath);
			if (string.Equals(extension, ".rsvkey", StringComparison.OrdinalIgnoreCase))
			{
				_packageService.ImportPortableKey(sourcePath);
				AppendLog("SUCCESS", "已激活场景库密钥：" + Path.GetFileName(sourcePath));
				return new SceneLibraryImportResult
				{
					ActivatedKeys = 1
				};
			}
			if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
			{
				return await ImportSceneLibraryArchiveAsync(sourcePath, libraryPath);
			}
			if (string.Equals(extension, ".rsvs", StringComparison.OrdinalIgnoreCase))
			{
				// checkSamePath is true for directly picked files, so choosing a package already
				// inside the library is skipped instead of duplicated.
				return ImportRsvsPackageToLibrary(sourcePath, libraryPath, Path.GetFileName(sourcePath), checkSamePath: true);
			}
			if (string.Equals(extension, ".oblevik", StringComparison.OrdinalIgnoreCase))
			{
				return ImportOblevikToLibrary(sourcePath, libraryPath);
			}
			throw new InvalidDataException("不支持的场景库文件类型：" + Path.GetFileName(sourcePath));
		}

		/// <summary>
		/// Unpacks into a unique temp folder that is always deleted afterwards. A bundled key is
		/// imported before any package, so the packages are read with that key. Without a key the
		/// current one is used. An archive with no .rsvs entries counts as one skip.
		/// </summary>
		private async Task<SceneLibraryImportResult> ImportSceneLibraryArchiveAsync(string sourcePath, string libraryPath, string? packageLibraryPath = null)
		{
			SceneLibraryImportResult result = new SceneLibraryImportResult();
			string tempRoot = Path.Combine(Path.GetTempPath(), "evvoVel", "SceneLibraryImport", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(tempRoot);
			try
			{
				using FileStream archiveStream = File.OpenRead(sourcePath);
				using ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Read);
				// The match uses entry.Name, the file-name part, so the key is found in any folder
				// of the archive. Empty names, which are directory entries, are excluded.
				ZipArchiveEntry keyEntry = archive.Entries.FirstOrDefault((ZipArchiveEntry entry) => !string.IsNullOrEmpty(entry.Name) && string.Equals(entry.Name, BundledTemplateKeyFileName, StringComparison.OrdinalIgnoreCase));
				if (keyEntry != null)
				{
					string keyPath = Path.Combine(tempRoot, BundledTemplateKeyFileName);
					await CopyArchiveEntryToFileAsync(keyEntry, keyPath);
					_packageService.ImportPortableKey(keyPath);
					result.ActivatedKeys++;
					AppendLog("SUCCESS", "已自动激活场景库密钥：" + Path.GetFileName(sourcePath));
				}
				else
				{
					AppendLog("WARN", "场景库未包含密钥，将使用当前密钥导入：" + Path.GetFileName(sourcePath));
				}
				List<ZipArchiveEntry> rsvsEntries = archive.Entries.Where((ZipArchiveEntry entry) => !string.IsNullOrEmpty(entry.Name) && string.Equals(Path.GetExtension(entry.Name), ".rsvs", StringComparison.OrdinalIgnoreCase)).ToList();
				if (rsvsEntries.Count == 0)
				{
					result.Skipped++;
					AppendLog("WARN", "场景库中没有找到 .rsvs 场景包：" + Path.GetFileName(sourcePath));
					return result;
				}
				// packageLibraryPath, when given, redirects the extracted packages. Otherwise they
				// go to libraryPath.
				string destinationLibraryPath = packageLibraryPath ?? libraryPath;
				foreach (ZipArchiveEntry packageEntry in rsvsEntries)
				{
					// Each package is extracted under a new GUID name, so entries with the same
					// name from different archive folders never overwrite each other in the temp
					// folder. The original entry name still sets the library file name.
					string entryPath = Path.Combine(tempRoot, Guid.NewGuid().ToString("N") + ".rsvs");
					try
					{
						await CopyArchiveEntryToFileAsync(packageEntry, entryPath);
						// checkSamePath is false because a temp copy can never already be the
						// library file.
						SceneLibraryImportResult sceneLibraryImportResult = ImportRsvsPackageToLibrary(entryPath, destinationLibraryPath, packageEntry.Name, checkSamePath: false);
						result.Imported += sceneLibraryImportResult.Imported;
						result.Skipped += sceneLibraryImportResult.Skipped;
						result.Failed += sceneLibraryImportResult.Failed;
					}
					catch (Exception ex)
					{
						result.Failed++;
						AppendLog("ERROR", $"导入场景库内场景失败：{packageEntry.Name} ({BuildEncryptedPackageFailureMessage(ex)})");
					}
				}
				return result;
			}
			finally
			{
				// Cleanup failures are swallowed so they cannot replace the import result or an
				// exception already in flight.
				try
				{
					if (Directory.Exists(tempRoot))
					{
						Directory.Delete(tempRoot, recursive: true);
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The destination file name comes from fileName, and "scene.rsvs" is used when it has no
		/// file-name part. Reading the metadata before copying means a package that cannot be read
		/// throws before anything is written to the library.
		/// </summary>
		private SceneLibraryImportResult ImportRsvsPackageToLibrary(string sourcePath, string libraryPath, string fileName, bool checkSamePath)
		{
			SceneLibraryImportResult sceneLibraryImportResult = new SceneLibraryImportResult();
			string packageFileName = Path.GetFileName(fileName);
			if (string.IsNullOrWhiteSpace(packageFileName))
			{
				packageFileName = "scene.rsvs";
			}
			string destinationPath = Path.Combine(libraryPath, packageFileName);
			if (checkSamePath && IsSamePath(sourcePath, destinationPath))
			{
				sceneLibraryImportResult.Skipped++;
				AppendLog("INFO", "场景库文件已在当前场景库中：" + packageFileName);
				return sceneLibraryImportResult;
			}
			RsvsPackageMetadata rsvsPackageMetadata = _packageService.ReadMetadata(sourcePath);
			string availablePackagePath = GetAvailablePackagePath(libraryPath, packageFileName);
			// overwrite:false makes File.Copy throw rather than replace an existing file at the
			// path GetAvailablePackagePath returned.
			File.Copy(sourcePath, availablePackagePath, overwrite: false);
			sceneLibraryImportResult.Imported++;
			string sceneName = (string.IsNullOrWhiteSpace(rsvsPackageMetadata.Name) ? Path.GetFileNameWithoutExtension(packageFileName) : rsvsPackageMetadata.Name);
			AppendLog("SUCCESS", "已导入场景库：" + sceneName);
			return sceneLibraryImportResult;
		}

		/// <summary>
		/// The manifest's category name picks the library subfolder. The file name without its
		/// extension is used when the manifest has none. A file that cannot be opened counts as
		/// failed and is not copied.
		/// </summary>
		private SceneLibraryImportResult ImportOblevikToLibrary(string sourcePath, string libraryPath)
		{
			SceneLibraryImportResult sceneLibraryImportResult = new SceneLibraryImportResult();
			string categoryName = Path.GetFileNameWithoutExtension(sourcePath);
			try
			{
				using OblevikReader oblevikReader = new OblevikContainerService().Open(sourcePath);
				if (!string.IsNullOrWhiteSpace(oblevikReader.Manifest.CategoryName))
				{
					categoryName = oblevikReader.Manifest.CategoryName;
				}
			}
			catch (Exception ex)
			{
				sceneLibraryImportResult.Failed++;
				AppendLog("ERROR", $"无法读取加密场景库索引：{Path.GetFileName(sourcePath)} ({BuildEncryptedPackageFailureMessage(ex)})");
				return sceneLibraryImportResult;
			}
			string path = Path.Combine(libraryPath, SanitizeLibraryDirectoryName(categoryName));
			Directory.CreateDirectory(path);
			string availablePackagePath = GetAvailablePackagePath(path, Path.GetFileName(sourcePath));
			File.Copy(sourcePath, availablePackagePath, overwrite: false);
			sceneLibraryImportResult.Imported++;
			AppendLog("SUCCESS", "已导入加密场景分类：" + categoryName);
			return sceneLibraryImportResult;
		}

		/// <summary>
		/// Trims the name and replaces each invalid file-name character with '_': "A/B" becomes
		/// "A_B". A null or blank name falls back to the fixed uncategorized folder name.
		/// </summary>
		private static string SanitizeLibraryDirectoryName(string? value)
		{
			string directoryName = (string.IsNullOrWhiteSpace(value) ? "未分类" : value!.Trim());
			foreach (char invalidChar in Path.GetInvalidFileNameChars())
			{
				directoryName = directoryName.Replace(invalidChar, '_');
			}
			return string.IsNullOrWhiteSpace(directoryName) ? "未分类" : directoryName;
		}

		/// <summary>
		/// Creates the destination folder if needed. File.Create truncates any existing file at
		/// that path.
		/// </summary>
		private static async Task CopyArchiveEntryToFileAsync(ZipArchiveEntry entry, string destinationPath)
		{
			string directory = Path.GetDirectoryName(destinationPath);
			if (!string.IsNullOrWhiteSpace(directory))
			{
				Directory.CreateDirectory(directory);
			}
			await using Stream input = entry.Open();
			await using FileStream output = File.Create(destinationPath);
			await input.CopyToAsync(output);
		}
	}
}
