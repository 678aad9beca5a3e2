/*
 * Shows the signed-in user's subscription, lists the subscriptions and add-ons they can buy, and
 * runs the purchase, activation-code, deregistration and device-sync flows started from its
 * buttons. OnConstruct builds everything in one pass into a scroll panel and moves a running Y
 * position down each panel. Each add-on checkbox is linked to its price label, and that label to
 * its PurchaseOption, through Tag properties; the price total and the merged purchase both read
 * that chain. A purchase goes through store readiness, pending-purchase checks, user confirmation,
 * server approval, the in-app store call and acknowledgement, in that order. Most flows end by
 * reopening the form through Create, so the screen is rebuilt from fresh license state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

using lorriRo;
using lorriRo.Application;
using lorriRo.Controls;
using lorriRo.Licensing;
using lorriRo.Updating;


namespace lorriRo.Forms
{
	internal class AccountInformationForm : BaseLicenseForm
	{
		/// <summary>
		/// Paid subscription read from the license during construction, possibly null. When present
		/// and not expired, it limits which add-ons are offered and which checkboxes start checked.
		/// </summary>
		private Subscription _paidSub;
		private bool _isConstructed;
		/// <summary>
		/// Price button of the base-subscription row. Its text is rewritten with the running total
		/// whenever an add-on checkbox changes. It stays null when no such row was built, and the
		/// price calculation then returns zero.
		/// </summary>
		private iButton _btnBuyBaseSubscription;
		/// <summary>
		/// Set for the length of btnPurchase_Click so a second tap during a purchase returns at
		/// once.
		/// </summary>
		private bool _isPurchaseInProgress;
		public const bool IsTestMode = false;

		/// <summary>
		/// One entry per add-on checkbox shown under the base row. Each checkbox's Tag is its price
		/// label and that label's Tag is the PurchaseOption; the price and merge helpers depend on
		/// this chain. It is cleared at the start of each build of the purchase panel.
		/// </summary>
		private List<iCheckBox> _optionCheckBoxes = new List<iCheckBox>();

		private static iColor _fntColor_SubscriptionInfo = null;
		private static iColor _fntColor_NeedToPurchase = new iColor(iColors.Red_Dark, iColors.Red_Pale);
		private static iColor _fntColor_SelectedPurchase = new iColor(iColors.Green_Dim, iColors.Green_Dim);

		public static AccountInformationForm Instance { get; private set; }
		/// <summary>
		/// Returns null without building anything when an instance is already visible, or when
		/// prices could not be fetched from the server. A new form is built only after a successful
		/// price refresh.
		/// </summary>
		public static AccountInformationForm Create()
		{
			if (AccountInformationForm.Instance != null && AccountInformationForm.Instance.Visible)
			{
				return null;
			}

			// Gives three attempts (tryCount 3, 2, 1) before posting the failure message.
			int tryCount=3;
			do
			{
				if (SubscriptionOption.UpdatePricesFromServer())
				{
					return new AccountInformationForm(null);
				}
				tryCount--;
			} while (tryCount > 0);

			CurrentState.App.MessageControl.AddMessage(5, "Failed to reach Server...");

			return null;
		}

		protected AccountInformationForm(IForm owner) : base(owner)
		{ }

		/// <summary>
		/// Returns false at once when this device's ID is already in the subscription. Otherwise,
		/// if asked, it attaches this device to the account, then reads the subscription again. It
		/// reports too many devices only when the subscription is invalid here, its base is not
		/// expired and this platform is supported.
		/// </summary>
		private bool _IsTooManyDevices(Subscription sub, bool attemptAttach)
		{
			// See if this device is already in the subscription.
			if (sub.DeviceIDs.Contains(DeviceInfo.GetLocalDeviceID()))
			{
				return false;
			}

			// This device is not registered.  So see if it is to blame for this 'too many' status...
			if (attemptAttach && sub.IsValidForThisDevice == false && sub.BaseSubscription.IsExpired == false)
			{
				License.Instance.AttachDeviceToAccount(null, License.Instance.User);
			}

			return (sub.IsValidForThisDevice == false && sub.BaseSubscription.IsExpired == false && sub.SupportsThisPlatform );
		}

		/// <summary>
		/// Sets Instance first, then stacks the layout top-down: the title line, the
		/// current-subscription panel, the purchase panel (skipped for fleet accounts) and a row of
		/// action buttons. panelY is a cursor relative to whichever panel is being filled. It is
		/// reset to 0 inside each panel and set from the previous panel's Bottom between panels.
		/// </summary>
		protected override void OnConstruct()
		{
			Instance = this;

			SetFullSizeFrame(0);

			// For example, a width of 800 counts as narrow only with a large font size, while any
			// width below 748 is narrow. Narrow layouts wrap text and stack labels vertically.
			bool isVeryNarrowWidth = (Constants.Width < 748 || (Fonts.UserSelectedSize >= FontSizeRating.Large && Constants.Width < 900));

			int panelY = 0;
			int x = Constants.IsCompactLayout ? 5 : 10;
			iFont fnt = iFonts.Tahoma14Bold;
			iFont bigFont = iFonts.GetSizedFont(fnt);
			iFont fnt2 = iFonts.Tahoma13;
			iFont smallFont = iFonts.GetSizedFont(fnt2);
			iFont fnt3 = iFonts.Tahoma14Bold;
			iFont bigBoldFont = iFonts.GetSizedFont(fnt3);
			iLabel lbl=null;

			// A base height of 30 is scaled by the font factor, so a factor of 1.2 gives 36.
			int labelHeight = (int)(30 * iFonts.FontSizeFactor);
			
			int lblWidth = 440;
			int lblHeight = 180;


			iButton btn = null;

			//Add Scroll Panel
			MainScrollPanel = new ScrollablePanel(this, 0, panelY, Width, Height - panelY, true);
			MainScrollPanel.BackColor = DrawnPanel.BackColor;

			int actualWidth = MainScrollPanel.Width;
			ScrollablePanel scrollPanel = MainScrollPanel;

			License lic = License.Instance;
			_paidSub = lic.PaidSubscription;
			// The paid subscription takes precedence and the license's general subscription is the
			// fallback.
			Subscription sub = _paidSub ?? lic.Subscription;

			bool isTooManyDevices = _IsTooManyDevices(sub, true);
			UserAccount user = lic.User;

			// Show Email Registered
			panelY = 5;
			lbl = scrollPanel.AddControl(new iLabel("Device registered to " + user.ValidEmail, x, panelY, actualWidth - 2 * x, labelHeight + 5, 5, fonts: fnt3));
			// Places the close button vertically using the height of the email label, plus 4.
			_AddCloseButton(scrollPanel, iDialogResult.Cancel, lbl.Height + 4);
			panelY = lbl.Bottom + 5;

			// Subscription Summary Panel
			int ssPanelHeight = isVeryNarrowWidth ? 130 : 100;
			iPanel ssPanel = scrollPanel.AddControl(new iPanel(x, panelY, actualWidth - 2 * x, ssPanelHeight, iBrushes.UI.InsetPanelBackground));
			ssPanel.BorderPen = iPens.Black_Width2;

			// Child coordinates are relative to ssPanel, so the cursor restarts at the panel's
			// top.
			panelY = 0;
			string title = "Current Subscription";
			if (License.Modes.GarbeTro.IsEnabled)
			{
				title += " (EDU-Dispatch)";
			}
			lbl = ssPanel.AddControl(new iLabel(title, 0, panelY, ssPanel.Width, labelHeight + 5,
												x, fnt, iBrush.Create(iColors.UI.ButtonBackground), iColors.UI.ButtonText));
			lbl.BorderPen = iPens.Black_Width2;
			panelY = lbl.Bottom + 5;
			lblWidth = ssPanel.Width - x * 2;

			if (sub == null)
			{
				lbl = ssPanel.AddLabel(new iLabel("No subscription has been registered for this device yet.", x, panelY, lblWidth, labelHeight, fonts: fnt3, textColor: _fntColor_NeedToPurchase));
			}
			else
			{
				// Shortens "Expires:" to "Exp:" so the base line fits on one row.
				string s = sub.BaseSubscription.TimeTilExpirationDisplay.Replace("Expires:", "Exp:");
				string mainSubLabel = "Base Subscription, " + s;
				if (sub.IsTrial)
				{
					mainSubLabel = "Trial Subscription, " + s;
				}

				var baseLabelColor = (sub.BaseSubscription.IsExpired) ? _fntColor_NeedToPurchase : _fntColor_SubscriptionInfo;
				lbl = ssPanel.AddControl(new iLabel(mainSubLabel, x, panelY, lblWidth, labelHeight, fonts: fnt3, textColor: baseLabelColor));
				panelY = lbl.Bottom;

				if (!sub.IsTrial)
				{
					panelY = lbl.Bottom;

					List<iLabel> expirationLabels = new();
					// Lists each included option on its own line. An option's own expiry is added
					// only when it differs noticeably from the subscription's end.
					foreach (SubscriptionOption option in sub.GetOptions())
					{
						int extWidth = isVeryNarrowWidth ? lblWidth : (int)(ssPanel.Width * 0.55f);

						// Compares each option's end with the subscription's end. An option ending
						// 30 days earlier gets its own expiry text, and one ending within 1.2 days
						// does not.
						TimeSpan expDiff = option.EndDate - sub.EndDate;
						string estr = "Includes " + option.DisplayName;
						Size r2 = bigFont.MeasureText(estr, extWidth);
						lbl = ssPanel.AddControl(new iLabel(estr, x + 10, panelY, extWidth, r2.Height, 5, fonts: fnt2));

						if (Math.Abs(expDiff.TotalDays) >= 1.2)
						{
							estr = "(" + _GetExpirationDisplay(option) + ")";
							estr = estr.Replace("Expires:", "Exp:");

							if (isVeryNarrowWidth)
							{
								// On narrow layouts the expiry text goes on the next line,
								// indented 40 pixels; otherwise it sits to the right of the option
								// name.
								panelY += (int)(lbl.Height * 1.0);
								lbl = ssPanel.AddLabel(new iLabel(estr, x + 40, panelY - 2, lblWidth - 40, lbl.Height, fonts: fnt2, textColor: _fntColor_NeedToPurchase));
							}
							else
							{
								lbl = ssPanel.AddLabel(new iLabel(estr, lbl.Right + 5, panelY, ssPanel.Width - lbl.Right - 10, lbl.Height, fonts: fnt, textColor: _fntColor_NeedToPurchase));
							}
							expirationLabels.Add(lbl);
						}
						panelY = lbl.Bottom + 2;
					}
					iControl.SetFontDependencies(expirationLabels.ToArray());

					if (user.IsFleetAccount)
					{
						lbl = ssPanel.AddControl(new iLabel("This is a Fleet Subscription.", x, panelY, lblWidth, (isVeryNarrowWidth) ? (int)(1.9 * labelHeight) : labelHeight, fonts: fnt3, textColor: _fntColor_SubscriptionInfo));
						panelY = lbl.Bottom;
					}
					else if (sub.IsValidForThisDevice == false && sub.BaseSubscription.IsExpired == false)
					{
						string deviceModel = DeviceInfo.LocalPlatform.ToString();
						string optionNameForDevice = (Constants.IsIOS) ? "Many-Device" : "Multi-Platform";
						string suffix = (isVeryNarrowWidth) ? "Purchase '" + optionNameForDevice + " Add-On'\n   to enable subscription for this device." : "Purchase '" + optionNameForDevice + " Add-On' to enable subscription for this device.";

						// Replaces the purchase hint when the subscription already includes the
						// Multiplatform option, or when too many devices are attached and more
						// than two are registered.
						if (sub.IncludesOption(LSbT.Multiplatform) || (isTooManyDevices && sub.DeviceIDs.Count > 2))
						{
							suffix = "This Subscription is not able to support any more devices.";
						}

						lbl = ssPanel.AddControl(new iLabel(suffix, x, panelY, lblWidth, (isVeryNarrowWidth) ? (int)(1.9 * labelHeight) : labelHeight, fonts: fnt3, textColor: _fntColor_NeedToPurchase));
						panelY = lbl.Bottom;
					}

					// When the license has expired but the device still has a running trial, that
					// trial's remaining time is shown below.
					if (lic.IsExpired && lic.Device.TrialSubscription != null && !lic.Device.TrialSubscription.BaseSubscription.IsExpired)
					{
						panelY = panelY + 3;
						lbl = ssPanel.AddControl(new iLabel("(Trial Subscription, " + _GetExpirationDisplay(lic.Device.TrialSubscription.BaseSubscription) + ")", x, panelY, lblWidth, labelHeight, fonts: fnt, textColor: _fntColor_SubscriptionInfo));
						panelY = lbl.Bottom + 10;
					}
				}

				// Fleet accounts do not get a device list. This device is marked with "(this
				// device)".
				if (sub.DeviceIDs.Count > 0 && !user.IsFleetAccount)
				{
					panelY = panelY + 10;
					lbl = ssPanel.AddControl(new iLabel("Registered Devices:", x, panelY, lblWidth - 130, labelHeight, fonts: fnt3));
					panelY = lbl.Bottom;

					foreach (string devId in sub.DeviceIDs)
					{
						string thisDeviceStr = (devId == DeviceInfo.GetLocalDeviceID()) ? " (this device)" : "";
						lbl = ssPanel.AddControl(new iLabel(DeviceInfo.GetDeviceModelWithID(devId) + thisDeviceStr,
															x + 15, panelY, lblWidth - 15, labelHeight - 4,
															fonts: fnt2, textColor: _fntColor_SubscriptionInfo));
						panelY = lbl.Bottom;
					}
				}
			}

			// Sizes the panel from whichever label was added last, plus a 10-pixel margin.
			panelY = lbl.Bottom + 5;
			ssPanel.Height = panelY + 5;

			//Add Purchase Panel
			if (user.IsFleetAccount == false)
			{
				// The purchase panel starts 200 pixels tall and is resized to the final cursor
				// once every row is placed.
				panelY = ssPanel.Bottom + 15;
				ssPanel = scrollPanel.AddControl(new iPanel(x, panelY, actualWidth - 2 * x, 200, iBrushes.UI.InsetPanelBackground));
				ssPanel.BorderPen = iPens.Black_Width2;

				iLabel titleLbl = ssPanel.AddControl(new iLabel("Subscriptions Available for Purchase", 0, 0, ssPanel.Width, labelHeight + 5, x, fnt, iBrush.Create(iColors.UI.ButtonBackground), iColors.UI.ButtonText));
				lbl = titleLbl;
				lbl.BorderPen = iPens.Black_Width2;
				panelY = lbl.Bottom + 8;
				// Purchase rows use a fixed 10-pixel margin, even in compact layout.
				x = 10;
				int priceWidth = (Constants.IsCompactLayout) ? 100: 120;
				int desWidth = ssPanel.Width - 2 * x - 15;

				float textlib = 0.93f;
				int descYOffset = ( iFonts.IsLayoutEnlarged) ? 30 : 25;

				bool firstOption = true;

				List<PurchaseOption> options = PurchaseOption.GetOptions(lic, DeviceInfo.LocalPlatform);

				_optionCheckBoxes.Clear();
				// When not logged in, the option list is emptied, so min_ioc stays 0 and the
				// login-required message is shown instead of rows.
				if (License.Instance.IsLoggedIn == false)
				{
					options.Clear();
				}

				bool touchDevice = Constants.IsIOS;

				int min_ioc = 0;
				foreach (PurchaseOption option in options)
				{
					string title2 = option.GetFullName(true);
					// Options that carry add-on purchase codes, and options the user account
					// reports cannot be bought on this device, are skipped.
					if (option.AddOnPurchaseCodes.Count > 0 || lic.User.CanOptionBePurchased(option, lic.DeviceID) == false)
					{
						continue;			// Don't show Discounted/Add-Ons
					}

					// While the base subscription is active but cannot support this device or take
					// another one, no option is offered.
					if (sub.BaseSubscription.IsExpired == false && 
						sub.SupportsDevice(lic.DeviceID) == false &&
						sub.IsAbleToSupportAnotherDevice == false )
					{
						continue;
					}

					// A 1-pixel gray line separates rows; the first row has none.
					if (firstOption == false)
					{
						iLabel linelbl = ssPanel.AddLabel(new iLabel("", 0, panelY, ssPanel.Width, 1, fonts: null, fillColor: null));
						linelbl.BorderPen = iPens.Gray;
						panelY = linelbl.Bottom + 10;
					}
					else
					{
						firstOption = false;
					}

					bool isSupportedOption = true;

					if (option.SubscriptionType == LSbT.Free && !sub.IsTrial && !sub.BaseSubscription.IsExpired)
					{
						title2 = "Extend " + title2;
					}

					Size r;

					r = bigFont.MeasureText(title2, (desWidth - priceWidth), textlib);
					// The title height sets the row height, with a minimum of the standard button
					// height plus 10, so the price button always fits.
					descYOffset = r.Height;
					if (descYOffset < iButton.StandardHeight + 10)
					{
						descYOffset = iButton.StandardHeight + 10;
					}

					lbl = ssPanel.AddControl(new iLabel(title2, x, panelY, (desWidth - priceWidth), descYOffset, fonts: fnt));
					lbl.TextLineSpacing = textlib;
					btn = ssPanel.AddButton(new iButton(option.Price.DisplayValue, ssPanel.Width - priceWidth - 5, panelY, priceWidth, btnPurchase_Click));
					btn.Height += 10;
					btn.Highlighted = true;
					btn.Tag = option;
					btn.Enabled = (option.SubscriptionType != LSbT.Free || isSupportedOption);

					// The next line starts below whichever is lower, the title or the price
					// button.
					panelY = MathUtil.Max(btn.Bottom, lbl.Bottom) + 7;

					Size r2 = smallFont.MeasureText(option.Description, desWidth);
					lbl = ssPanel.AddLabel(new iLabel(option.Description, x + 10, panelY, desWidth, r2.Height + 5, fonts: fnt2));
					lbl.IsTextVerticallyCentered = false;

					panelY = lbl.Bottom + 10;
					// Counts the rows shown; zero triggers the summary message after the loop.
					++min_ioc;

					// The base-subscription row gets a set of add-on checkboxes beneath it. Its
					// price button is kept so the total can be refreshed when boxes change.
					if(isSupportedOption && option.SubscriptionType == LSbT.Free)
					{
						_btnBuyBaseSubscription = btn;

						List<PurchaseOption> processedOptions = PurchaseOption.GetAvailableOptions(DeviceInfo.LocalPlatform);
						// The loop starts at index 1, so the first available option is never
						// considered.
						for (int i = 1; i < processedOptions.Count; ++i)
						{
							PurchaseOption subOption = processedOptions[i];
							// Keeps only non-Free options whose platform covers the base option's
							// platform and whose length in months matches, such as a 12-month
							// add-on under a 12-month base.
							if (subOption.SubscriptionType == LSbT.Free ||
								subOption.AppliedToPlatform.Includes(option.AppliedToPlatform) == false ||
								subOption.Duration.Months != option.Duration.Months)
							{
								continue;
							}

							// With an active paid subscription, only add-ons that subscription
							// already includes are listed.
							if (_paidSub != null && !_paidSub.BaseSubscription.IsExpired && !_paidSub.IncludesOption(subOption.SubscriptionType))
							{
								continue;
							}

							if (lic.User.CanOptionBePurchased(subOption, lic.DeviceID))
							{
								continue;
							}

							// On iOS the Multiplatform add-on is not offered.
							if (touchDevice && subOption.SubscriptionType == LSbT.Multiplatform)
							{
								continue;
							}

							int left2 = (Constants.Width < 600) ? 2 : 10;
							int optCheckBoxSize = 50;
							Price checkboxPrice = subOption.Price;
							// The displayed add-on price is one cent above the option's price, so
							// 2999 cents shows as 3000. _CalculateBaseSubscriptionPriceWithOptions
							// adds the same extra cent.
							checkboxPrice.Cents += 1;
							string suffix = subOption.GetFullName(false);
							r = bigFont.MeasureText(suffix);
							// The checkbox width is the measured text plus 50 pixels for the box,
							// capped so it stays within the panel's right edge.
							int checkBoxWidth = r.Width + 50;
							if (checkBoxWidth > ssPanel.Width - x - left2 - 25)
							{
								checkBoxWidth = ssPanel.Width - x - left2 - 25;
							}
							r = bigFont.MeasureText(suffix, checkBoxWidth, textlib);
							descYOffset = r.Height;
							iCheckBox cbOption = ssPanel.AddControl(new iCheckBox(suffix, fnt, new Rectangle(x + left2, panelY - 10, checkBoxWidth, descYOffset + 20), "Small"));
							cbOption.TextLineSpacing = textlib;
							cbOption.CheckedChanged += cbOption_CheckedChanged;

							if (_paidSub != null)
							{
								SubscriptionOption matchingSubOption = _paidSub.GetOption(subOption.SubscriptionType);
								// Starts checked when the paid subscription holds this option and
								// the option is either still running or ends on the same date as
								// the subscription.
								if (matchingSubOption != null && (matchingSubOption.IsExpired == false || matchingSubOption.EndDate == _paidSub.EndDate))
								{
									cbOption.Checked = true;
								}
							}

							_optionCheckBoxes.Add(cbOption);

							string extraLabel = _GetSubOptSuffix(cbOption.Checked, checkboxPrice);
							iColor fntColor = cbOption.Checked ? _fntColor_SelectedPurchase : _fntColor_NeedToPurchase;

							int labelXPos = x + left2 + checkBoxWidth;
							int labelWidth = desWidth - labelXPos;

							// On narrow or enlarged layouts the price label moves below the
							// checkbox text, and the cursor is pulled up to the checkbox bottom
							// minus 10.
							if (Constants.Width < 760 || iFonts.IsLayoutEnlarged)
							{
								labelXPos = cbOption.Left + 30;
								panelY = cbOption.Bottom - 10;
								labelWidth = ssPanel.Width - labelXPos - 10;
							}

							r = bigFont.MeasureText(extraLabel, labelWidth, textlib);
							descYOffset = r.Height;
							lbl = ssPanel.AddControl(new iLabel(extraLabel, labelXPos, panelY, labelWidth, descYOffset, 10, fonts: fnt, textColor: fntColor));
							lbl.TextLineSpacing = textlib;
							lbl.IsClickable = true;
							// Clicks on the price label and the description label are delegated to
							// the checkbox, so tapping either toggles it.
							lbl.ClickDelegate = cbOption;
							lbl.BackgroundBrush_MouseDown = null;

							// Completes the checkbox → label → PurchaseOption chain used by the
							// price and merge helpers.
							cbOption.Tag = lbl;
							lbl.Tag = subOption;
							panelY = lbl.Bottom;

							int ax = (actualWidth - optCheckBoxSize - x - 25);
							r = smallFont.MeasureText(subOption.Description, ax);
							lbl = ssPanel.AddLabel(new iLabel(subOption.Description, x + optCheckBoxSize, panelY, ax, r.Height + 10, fonts: fnt2));
							lbl.IsClickable = true;
							lbl.ClickDelegate = cbOption;
							lbl.BackgroundBrush_MouseDown = null;
							lbl.Tag = cbOption;

							panelY = lbl.Bottom + 10;
						}
					}
				}

				ssPanel.Height = panelY;
				// With no rows shown, the panel explains why. The order of checks is: not logged
				// in, then too many devices, then fully up to date.
				if (min_ioc == 0)
				{
					string purchasesMessage;
					if (License.Instance.IsLoggedIn==false)
					{
						Log.Warn("Licensing: Can't make purchases when not logged in.");
						titleLbl.Text = "Purchases Require Login";
						titleLbl.TextColor = _fntColor_NeedToPurchase;
						purchasesMessage = "iFly failed to login to your user account.  Purchases cannot be made until you are logged-in via the internet.\n\nIf you wish to make a Purchase, please close this form, check your WiFi/internet connection, and then try again.";
					}
					else if (isTooManyDevices)
					{
						Log.Warn("Licensing: Maximum Devices Installed: {0}", sub.NumberOfDevicesSupported);
						titleLbl.Text = "Maximum Devices Installed";
						titleLbl.TextColor = _fntColor_NeedToPurchase;
						purchasesMessage = "The active subscription is already associated with the maximum number of devices (" + sub.NumberOfDevicesSupported + ").  To add this device to your account, you will first need to deregister another device.  Use the 'Deregister Device' button to do this. ";
					}
					else
					{
						Log.Info("Licensing: Ready to Fly!");
						titleLbl.Text = "Ready to Fly!";
						purchasesMessage = "Your subscription is current and fully upgraded.  There are no purchase options available at this time.  Thank you for being a most valued customer.";
					}

					int r3Width = ssPanel.Width - 2 * x;
					Size r3 = smallFont.MeasureText(purchasesMessage, r3Width-2);
					lbl = ssPanel.AddLabel(new iLabel(purchasesMessage, x, panelY, r3Width, r3.Height + 5, fonts: fnt2));
					ssPanel.Height = lbl.Height + panelY + 10;
				}
			}

			//Buttons
			int btnCount = 2;
			// Activation Code and Close are always present. Deregister is added for non-fleet
			// accounts and Sync when user-file sync is available.
			if (!user.IsFleetAccount)
			{
				++btnCount;
			}
			if (DeviceSynch.CanSynchUserFiles())
			{
				++btnCount;
			}

			panelY = ssPanel.Bottom + 10;

			// Splits the width evenly with 5-pixel gaps. With a width of 800 and 4 buttons, (800 −
			// 25) / 4 = 193, which is below 244, so captions wrap onto two lines.
			int btnWidth = (actualWidth -  5 * (btnCount + 1)) / btnCount;
			x = 5;
			int xAdd = btnWidth + 5;
			char spacer = (btnWidth < 244) ? '\n' : ' ';

			// When the content is short, the buttons drop to a fixed distance above the form's
			// bottom edge.
			int y1 = Height - iButton.StandardHeight - 42;
			if (panelY < y1)
			{
				panelY = y1;
			}

			btn = scrollPanel.AddControl(new iButton("Activation" + spacer + "Code", x, panelY, btnWidth));
			btn.Font = iFonts.Tahoma18Bold;
			btn.Height += 20;
			btn.Click += _btnActivationCode_Click;
			x+= xAdd;
			// A trial subscription highlights Activation Code as the suggested action.
			if (sub.IsTrial)
			{
				btn.Highlighted = true;
			}

			iButton btnDereg = null;
			if (!user.IsFleetAccount)
			{
				// The caption says "this Device" only when exactly one device is registered.
				string capTxt = "Deregister" + spacer + ((sub.DeviceIDs.Count != 1) ? "a Device" : "this Device");
				btnDereg = scrollPanel.AddControl(new iButton(capTxt, x, panelY, btnWidth));
				btnDereg.Font = iFonts.Tahoma18Bold;
				btnDereg.Height += 20;
				btnDereg.Click += _btnDeregisterDevice_Click;
				btnDereg.Tag = sub;
				x += xAdd;

				// Deregistration needs the server, so the button is disabled while logged out.
				if (License.Instance.IsLoggedIn == false)
				{
					btnDereg.Enabled = false;
				}
			}

			iButton btnSync = null;
			if (DeviceSynch.CanSynchUserFiles())
			{
				btnSync = scrollPanel.AddControl(new iButton("Sync" + spacer + "Devices", x, panelY, btnWidth, btnServerSync_Click));
				btnSync.Font = iFonts.Tahoma18Bold;
				btnSync.Height += 20;
				x += xAdd;
			}

			_btnCancel = scrollPanel.AddControl(new iButton("Close", x, panelY, btnWidth, btnClose_Click));
			_btnCancel.Font = iFonts.Tahoma18Bold;
			_btnCancel.Height += 20;

			iControl.SetFontDependencies(btn, btnDereg, btnSync, _btnCancel);     // Force all buttons to MIN size of bothe buttons

			SetTestInfo();
			_OnConstruct();

			// The flag is set before the price calculation, which relabels the base button and the
			// add-on labels to match the checkboxes that start checked.
			_isConstructed = true;

			_CalculateBaseSubscriptionPriceWithOptions();
		}

		protected void btnServerSync_Click(iControl btn, Point mouseLoc)
		{
			SelectSyncFoldersForm.ShowDeviceMenu(this, mouseLoc, true);
		}

		private void _btnActivationCode_Click(iControl btn, Point mousePos)
		{
			// A successful code changes the account, so the form is rebuilt to show the new
			// subscription.
			if (EnterActivationCode(this))
			{
				ShowNextForm(AccountInformationForm.Create);
			}
		}

		/// <summary>
		/// Keeps asking until a code is accepted (returns true) or the user cancels the keyboard or
		/// the retry dialog (returns false). Codes shorter than 5 characters are never sent and are
		/// reported as invalid.
		/// </summary>
		public static bool EnterActivationCode(IForm parentForm)
		{
			while (true)
			{
				bool isCancelled;
				string actcode = KeyboardForm.GetInput(parentForm, "Enter Activation Code", "Submit", "", 8, true, 14, Controls.KeyboardMode.PhoneNumber, out isCancelled);
				if (isCancelled)
				{
					return false;
				}

				Server.Response rsp = null;
				if (actcode.Length >= 5)
				{
					rsp = Server.SubmitActivationCode(License.Instance.User, actcode);
				}

				if (rsp != null && rsp.Code == LRC.Success)
				{
					// Shows the server's "MSG" text when present, otherwise a placeholder.
					if (rsp.Data.Items.TryGetValue("MSG", out string result) == false)
					{
						result = "(Undefined)";
					}
					iMessageBox.ShowModal(parentForm,
										  "Activation Code accepted and applied to your account:\n\n   " + result,
										  "Activation Code Accepted",
										  iMessageBox.Buttons.OK);
					// Refreshes the user from the server after acceptance so later license reads
					// see the applied code.
					Server.UserRefresh(License.Instance.User);
					return true;
				}

				string errorMsg = (rsp != null) ? rsp.Error : "Invalid Activation Code";

				// Highlights the second button, "Cancel", in the failure dialog.
				iMessageBox.HighlightButtonIndex = 2;
				iDialogResult ir = iMessageBox.ShowModal(parentForm,
														 "Activation Code failed:\n\n   " + errorMsg + "\n\nIf you think this is an error, please contact Skyline Nav support for assistance.",
														 "Activation Code Failed",
														 iMessageBox.Buttons.YesNo, "Try Again", "Cancel");

				if (ir == iDialogResult.No)
				{
					return false;
				}
			}

		}

		/// <summary>
		/// Puts this device first in the menu, highlighted, even when it is not in the
		/// subscription's list. Other registered devices follow, and the loop skips this device's
		/// ID so it is not listed twice.
		/// </summary>
		private void _btnDeregisterDevice_Click(iControl btn, Point mousePos)
		{
			PopupMenu pm = new PopupMenu("Select Device to Deregister", Coordinate.Null, Platform.Instance.MousePosition, this);

			lorriRo.Licensing.Subscription sub = btn.Tag as lorriRo.Licensing.Subscription;
			string thisDeviceId = DeviceInfo.GetLocalDeviceID();
			string s = DeviceInfo.GetDeviceModelWithID(thisDeviceId).Replace("(", "\n(") + " (this device)";
			pm.AddItem(s, pm.ForwardImgPath, thisDeviceId, _DeregisterDevice);
			pm.HighlightLastItem();

			foreach (var devId in sub.DeviceIDs)
			{
				if (devId == thisDeviceId)
				{
					continue;
				}

				s = DeviceInfo.GetDeviceModelWithID(devId).Replace("(", "\n(");
				pm.AddItem(s, pm.ForwardImgPath, devId, _DeregisterDevice);
			}

			pm.Show();
		}

		/// <summary>
		/// Any other device is deregistered only when its ID starts with one of three prefixes. IDs
		/// without one get a contact-support message and nothing is sent.
		/// </summary>
		private void _DeregisterDevice(Coordinate coord, Point mouseLoc, string devId)
		{
			bool isThisDevice = (devId == DeviceInfo.GetLocalDeviceID());
			string devIdLower = devId.ToLower();

			if (isThisDevice == false && 
				devIdLower.StartsWith("ip") == false && 
				devIdLower.StartsWith("droid") == false &&
				devIdLower.StartsWith("w!_") == false)
			{
				iMessageBox.ShowModal(null, 
									  "Unable to deregister this device.  Please contact support for assistance at support@skylinenav.example.", 
									  "Cannot Deregister iFly Device", 
									  iMessageBox.Buttons.OK);
				return;
			}

			if (isThisDevice)
			{
				iDialogResult yesOrNo = iDialogResult.No;
				// On a trial, or when the subscription is not valid on this device, no
				// confirmation is asked. When a device trial is still running, the user is offered
				// a revert to it; otherwise they are warned the app will stop working.
				if (License.Instance.IsTrialSubscription || License.Instance.IsValidForThisDevice == false)
				{
					yesOrNo = iDialogResult.Yes;
				}
				else if (License.Instance.Device.TrialSubscription != null && (License.Instance.Device.TrialSubscription.BaseSubscription.IsExpired == false))
				{
					// Rounds the trial's remaining time to whole days, so 4.6 days shows as 5.
					int daysLeft = (int)Math.Round(License.Instance.Device.TrialSubscription.TimeTilExpiration.TotalDays);
					yesOrNo = iMessageBox.ShowModal(null,
											"This will revert your current device a Trial Subscription, which has " + daysLeft + " days remaining.  After your trial you may register this device back onto your account, or setup a new account & subscription for this device. \n\nDo you want to proceed?",
											"Revert to Using Trial?",
											iMessageBox.Buttons.YesNo, "Revert to Trial", "Cancel");
				}
				else
				{
					yesOrNo = iMessageBox.ShowModal(null,
													"This device will be removed from your account, and this application will no longer function.\n\nTo restore operation in the future you may register this device back onto your account, or setup a new account & subscription for this device. \n\nDo you want to proceed?",
													"Disable Current Device?",
													iMessageBox.Buttons.YesNo, "Disable Current Device", "Cancel");
				}
				if (yesOrNo == iDialogResult.No)
				{
					return;
				}
			}
			else
			{
				if (iMessageBox.ShowModal(null,
										  "You may only perform this operation twice witin a 60 day period.\n\nAre you sure you want to deregister device '" + DeviceInfo.GetDeviceModelWithID(devId) + "'?",
										  "Confirmation - Deregister Device",
										  iMessageBox.Buttons.YesNo, "Deregister Device", "Cancel") != iDialogResult.Yes)
				{
					return;
				}
			}

			DeviceInfo dev = new DeviceInfo();
			dev.ID = devId;
			LRC lrc = Server.SubscriptionRemoveDevice(License.Instance.User, dev);

			// Failures for other devices stop here; a rejection gets the two-per-60-days message.
			// For this device the code continues to the local logout even if the server call
			// failed.
			if (lrc != LRC.Success && isThisDevice == false )
			{
				if (lrc == LRC.Rejected)
				{
					iMessageBox.ShowModal(null,
										  "For security reasons, you may deregister a maximum of two devices within a 60 day period, and you have reached this limit.  Please try again later or contact Skyline Nav support for assistance at support@skylinenav.example.",
										  "Deregister Device - Failed",
										  iMessageBox.Buttons.OK);
				}
				return;
			}

			// It worked...
			if (isThisDevice)
			{
				// Logs out, clears both stored emails, pushes the device record to the server and
				// saves locally, so the device no longer appears registered.
				License.Instance.Logout();
				License.Instance.User.Email = "";
				License.Instance.Device.Email = "";
				Server.DeviceUpdate(License.Instance.Device);
				License.Instance.SaveOnDevice();
			}

			iMessageBox.ShowModal(null,
								  DeviceInfo.GetDeviceModelWithID(devId) + " has been deregistered from this subscription.",
								  "Deregister Device - Succeeded",
								  iMessageBox.Buttons.OK);
			Close();

			if (isThisDevice == false)
			{
				// After another device is removed, the license form is reopened on the next tick,
				// once this form has closed.
				Platform.Instance.ExecuteOnNextTick("ShowLicenseForm", UI.Instance.ShowLicenseForm);
			}
		}

		private void _btnAccountDetails_Click(iControl btn, Point mousePos)
		{
			if (iMessageBox.ShowModal(null,
							  "To view or edit your user account information, please visit our website and login, then click on your account name at top right of the home page.",
							  "User Account - Online",
							  iMessageBox.Buttons.YesNo, "Launch Browser", "Close") == iDialogResult.Yes)
			{
				UI.Instance.LaunchWebsite("https://www.skylinenav.example/login.aspx");
			}
		}

		/// <summary>
		/// Builds the bracketed text beside an add-on, using the already-adjusted display price.
		/// </summary>
		private string _GetSubOptSuffix(bool isSelected, Price subOptPrice)
		{
			if (isSelected)
			{
				return "[SELECTED, " + subOptPrice.DisplayValue + " was added]";
			}

			return "[Adds " + subOptPrice.DisplayValue + " if selected]";
		}

		protected override bool _OnShowing()
		{ 
			return base._OnShowing();
		}

		/// <summary>
		/// Offers device sync only when the state looks like a fresh install: never synced, at most
		/// 12 boots, no aircraft ID, no flight plans and no custom locations. It also needs the
		/// server to list at least one device. The prompt and the unconsumed-purchase check both
		/// wait for the next tick, so the form is on screen first.
		/// </summary>
		protected override void _OnShown()
		{
			base._OnShown();

			// Handle device synchronization...
			if (CurrentState.PersistentState2.LastUserFileSyncDateTicks == 0 &&
				CurrentState.PersistentState2.BootupCounter <= 12 &&
				string.IsNullOrEmpty(AircraftProfile.Current.AircraftID) &&
				DeviceSynch.AreThereFlightPlans() == false && 
				Data.CustomLocation.Controller.Instance.AllCount() == 0)
			{
				LRC lrc;
				DeviceSynch.UserDeviceList devList = DeviceSynch.GetUserDeviceList(out lrc);
				if (devList != null && devList.Devices.Count > 0)
				{
					Platform.Instance.ExecuteOnNextTick( () =>
						{
							_PromptDeviceSync(devList);
						}
					);
				}
			}

			Platform.Instance.ExecuteOnNextTick( () => { ProcessUnconsumedPurchases(); } );
		}

		/// <summary>
		/// Returns true, after reopening the form, only when processing added entries to the
		/// notified-purchases list. _ExecutePurchase uses this to stop a new purchase when an
		/// earlier one was just handled.
		/// </summary>
		private bool ProcessUnconsumedPurchases()
		{
			int cnt = AppStore.PurchaseHandler.PurchasesNotified.Count;
			License.Instance.ProcessUnconsumedPurchases("MyAccountForm", true, this);
			if (AppStore.PurchaseHandler.PurchasesNotified.Count > cnt)
			{
				ShowNextForm(AccountInformationForm.Create);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Decides between a restore prompt and a general sync prompt. If this device was synced
		/// before but its settings file's write time matches the server manifest, it is treated as
		/// already in sync. In that case, with one device on the server, nothing is shown at all.
		/// </summary>
		private void _PromptDeviceSync(DeviceSynch.UserDeviceList devList )
		{
			if (DeviceSynch.CanSynchUserFiles() == false)
			{
				return;
			}

			bool wasInstalled = false;
			string thisDeviceId = DeviceInfo.GetLocalDeviceID();

			foreach( var d in devList.Devices )
			{
				if( thisDeviceId == d.DeviceID)
				{
					wasInstalled = true;
				}
			}

			if( wasInstalled )
			{
				// See if the settings still match the server version...
				DeviceSynch.UserManifest um = DeviceSynch.GetServerManifest(DeviceSynch.ServerPath.Main, thisDeviceId);
				if (um != null)
				{
					DeviceSynch.UserManifest.ManifestFileEntry entry = um.Find("settings.xml");
					if (entry != null && Utilities.Paths.FileExists(lorriRo.Application.Settings.FilePath))
					{
						System.IO.FileInfo fi = new System.IO.FileInfo(Settings.FilePath);
						if (fi != null)
						{
							// Only an exact tick match of the write times counts as in sync.
							if (fi.LastWriteTime.Ticks == entry.ModDate.Ticks)
							{
								wasInstalled = false;	// They are in synch, so do not prompt.
								if (devList.Devices.Count == 1)
								{
									return;     // Only one device registered with server, so no need to prompt
								}
							}
						}
					}
				}
			}

			if (wasInstalled)
			{
				iMessageBox.HighlightButtonIndex = 2;
				if (iMessageBox.ShowModal(this,
									  "iFly has been installed on this device previously.  Would you like to Restore the User Settings & Plans that were last synced from this device?",
									  "Restore Device Settings & Plans",
									  iMessageBox.Buttons.YesNo, "Restore Device", "No thanks") == iDialogResult.Yes)
				{
					SelectSyncFoldersForm.SyncFromDevice(this, thisDeviceId);
				}
			}
			else
			{
				iMessageBox.HighlightButtonIndex = 2;
				if (iMessageBox.ShowModal(this,
									  "Would you like to sync this device with the User Settings and Flight Plans from another one of your devices?",
									  "Sync this Device?",
									  iMessageBox.Buttons.YesNo, "Sync Device", "No thanks") == iDialogResult.Yes)
				{
					SelectSyncFoldersForm.ShowDeviceMenu(this, Platform.Instance.MousePosition, false);
				}
			}
		}

		/// <summary>
		/// The total is the one-year base price plus each checked add-on at its price plus one
		/// cent. For example, a base of 9999 cents with one checked 2999-cent add-on gives 9999 +
		/// 3000 = 12999. It also relabels and recolours every add-on label, then writes the total
		/// onto the base button.
		/// </summary>
		private Price _CalculateBaseSubscriptionPriceWithOptions()
		{
			if (_btnBuyBaseSubscription == null)
			{
				return Price.Zero;
			}

			Price p = PurchaseOption.GetOption(LSbT.Free, SubscriptionDuration.OneYear, DeviceInfo.LocalPlatform).Price;

			foreach (iCheckBox cb in _optionCheckBoxes)
			{
				iLabel optLbl = cb.Tag as iLabel;
				PurchaseOption purOption = optLbl.Tag as PurchaseOption;

				if (purOption != null)
				{
					Price op = Price.FromCents(purOption.Price.Cents + 1);
					if (cb.Checked)
					{
						p.Cents += op.Cents;
					}

					optLbl.Text = _GetSubOptSuffix(cb.Checked, op);
					optLbl.TextColor = cb.Checked ? _fntColor_SelectedPurchase : _fntColor_NeedToPurchase;
				}
			}

			_btnBuyBaseSubscription.Text = p.DisplayValue;
			return p;
		}

		/// <summary>
		/// Sets the checked state of the first checkbox whose option has the given type. It returns
		/// true only when that changed the box. When no box matches, or the box already had the
		/// requested state, it returns false.
		/// </summary>
		private bool _ModifyCheckBox( LSbT type, bool checkIt )
		{
			foreach( iCheckBox cb in _optionCheckBoxes )
			{
				var lbl = cb.Tag as iLabel;
				var purOpt = lbl.Tag as PurchaseOption;
				if (purOpt.SubscriptionType == type)
				{
					if (cb.Checked != checkIt)
					{ 
						cb.Checked = checkIt;
						return true;
					}

					return false;
				}
			}

			return false;
		}

		/// <summary>
		/// Each checkbox toggle recalculates the total, so the base button's price always follows
		/// the selection.
		/// </summary>
		private void cbOption_CheckedChanged(iCheckBox cb)
		{
			_CalculateBaseSubscriptionPriceWithOptions();
		}
		
		private string _GetExpirationDisplay(SubscriptionOption option)
		{
			return option.TimeTilExpirationDisplay;
		}

		private void btnBuyIFR_Click(iControl btn, Point clickPoint)
		{
			iMessageBox.ShowModal(null, "BuyingIVFR....", "Buy VFR Subscription - One Year");
		}

		private void btnBuyAddDevice_Click(iControl btn, Point clickPoint)
		{
			iMessageBox.ShowModal(null, "Adding a Device....", "Buy Add-On Device License - One Year");
		}


		private void btnRegisterNow_Click(iControl btn, Point clickPoint)
		{
			ShowNextForm(LicenseLoginForm.Create);
		}

		private void btnWhyRegister_Click(iControl btn, Point clickPoint)
		{
			iMessageBox.ShowModal(null, "By registering an account, you will be able to enjoy full membership benefits with your paid subscriptons, including the ability to transfer your subscription to a new device, or to use phone support for assistance.", "Why Should I Register?");
		}

		/// <summary>
		/// Overrides with an empty body, so the keyboard's done key does nothing on this form.
		/// </summary>
		protected override void OnDoneKey_Click(Keyboard kb)
		{
		}

		#region PURCHASING
			/// <summary>
			/// The flag and the disabled panel block repeat taps until the purchase returns.
			/// Exceptions are logged and the purchase log is uploaded instead of being passed on.
			/// The finally block always re-enables the panel.
			/// </summary>
			private void btnPurchase_Click(iControl btn, Point clickPoint)
			{
				if (_isPurchaseInProgress)
				{
					return;
				}

				_isPurchaseInProgress = true;
				try 
				{ 
					DrawnPanel.Enabled = false;
					var option = btn.Tag as PurchaseOption;
					_ExecutePurchase(option);
				}
				catch (Exception ex)
				{
					PurchaseLog.Error("ExecutePurchase() - failed with exception: {0}", ex);
					PurchaseLog.UploadBuffer("FAILED");
				}
				finally
				{
					DrawnPanel.Enabled = true;
					_isPurchaseInProgress = false;
				}
			}

			/// <summary>
			/// Runs the purchase steps in order and stops at the first one that fails: store
			/// readiness, merging the selected add-ons, pending-purchase processing, the store
			/// query check, duplicate pending purchases and user confirmation.
			/// AppStore.IsPurchaseInProgress is held true for the whole call and reset in finally.
			/// </summary>
			private void _ExecutePurchase(PurchaseOption opt)
			{
				if (opt == null)
				{
					return;
				}

				try
				{
					AppStore.IsPurchaseInProgress = true;

					if (__PrepareToPurchase() == false)
					{
						return;
					}

					PurchaseOption mergedOption = __GetMergedOption(opt, out string desc);

					if (ProcessUnconsumedPurchases())
					{
						return;
					}

					if (InAppPurchaseManager.WasLastQuerySuccessful == false)
					{
						iMessageBox.ShowModal(this, "iFly is having trouble with connection to the online Store.  You cannot purchase this item at this time.   You may need to restart iFly to try again.", "Online Store - Connection Issue", iMessageBox.Buttons.OK);
						return;
					}

					// Only block purchases for the same thing, now so that multiple things can be purchased at the same time...
					foreach( AppStore.PurchaseData p in License.Instance.User.FindMatchingUnconsumedPurchase(mergedOption.PurchaseCode))
					{
						// Only a matching purchase that is still in the store and not yet applied
						// blocks the new one.
						if (p.IsMissingFromStore == false && p.HasBeenApplied == false)
						{
							// Might be a problem...
							iMessageBox.ShowModal(this, "An existing purchase is already in progress.  You cannot purchase this item again, until the previous purchase has been completed or cancelled.\n\nOther Purchase: " + p.ShortDescription, "Existing Purchase In Progress", iMessageBox.Buttons.OK);
							return;
						}
					}
			
					if (__ConfirmIntentToPurchase(mergedOption, desc) != iDialogResult.Yes)
					{
						PurchaseLog.Info("User chose to cancel this purchase.");
						PurchaseLog.UploadBuffer("UserCancel");
						return;
					}

					__HandlePurchase_UserConfirmed(mergedOption);
				}
				finally
				{
					AppStore.IsPurchaseInProgress = false;
				}
			}

			/// <summary>
			/// Starts a purchase-log event, then checks the store. If the store is not ready, the
			/// user is offered web purchase and the form is rebuilt, and false stops the purchase.
			/// </summary>
			private bool __PrepareToPurchase()
			{ 
				PurchaseLog.OnPurchaseEventStarted();

				if (AppStore.Instance.IsReadyForUse)
				{
					return true;
				}

				PurchaseLog.Error("_ExecutePurchase() - failed to initialize store");

				// Android devices see the Play Store name; every other platform sees the App
				// Store.
				string storeName = (Constants.IsDroid) ? "Play Store" : "App Store";
				iMessageBox.HighlightConfirmButton();
				if (iMessageBox.ShowModal(this,
											"We were unable to connect to the " + storeName + " at this time.  Please tap 'Purchase Online' to complete your purchase through a Web Browser.", "Online Purchase Option",
											iMessageBox.Buttons.OKCancel, "Purchase Online", "Cancel") == iDialogResult.OK)
				{
					iBrowser.OpenBrowser("https://www.skylinenav.example/subscribe");
				}

				ShowNextForm(AccountInformationForm.Create);
				return false;
			}

			/// <summary>
			/// Builds the list from the chosen option, plus, for the base option, every checked
			/// add-on. These are merged into one purchasable option. The out description lists the
			/// add-on names, one indented line each, for the confirmation dialog.
			/// </summary>
			private PurchaseOption __GetMergedOption(PurchaseOption opt, out string purchaseDescription)
			{
				// Handle options for Free Customer Upgrade... replacing whole-screen with user-selectable subscription options.
				Price belowPrice = opt.Price;
				if (opt.SubscriptionType == LSbT.Free)
				{
					// For the base option, the expected price is the on-screen total including
					// checked add-ons.
					belowPrice = _CalculateBaseSubscriptionPriceWithOptions();
				}

				// Choose option that best merges the selected options.  We will then constuct the purchase from the merged option.
				List<PurchaseOption> purchaseOptions = new List<PurchaseOption>(3);
				purchaseOptions.Add(opt);

				StringBuilder aboveSb = new StringBuilder();
				Subscription sub = License.Instance.Subscription;
				if (opt.SubscriptionType == LSbT.Free)
				{
					foreach (iCheckBox cb in _optionCheckBoxes)
					{
						iLabel optLbl = cb.Tag as iLabel;
						PurchaseOption purOption = optLbl.Tag as PurchaseOption;

						if (purOption != null && cb.Checked)
						{
							aboveSb.AppendLine("     " + purOption.GetFullName(false));
							purchaseOptions.Add(purOption);
						}
					}
				}

				purchaseDescription = aboveSb.ToString();

				// Calculate the new subscription option...
				PurchaseOption option = PurchaseOption.MergeOptions(purchaseOptions, DeviceInfo.LocalPlatform);

				// Check that the price above matches the local calculations...
				if (option.Price.Cents != belowPrice.Cents)
				{
					Log.Error("Price discrepancy occurred for '{0}': {1} vs {2}", option.DisplayName, option.Price, belowPrice);
				}

				return option;
			}

			/// <summary>
			/// Shows the merged name, duration and price, and lists included options only for a
			/// base purchase that has some. When BaseLicenseForm.AutoConfirmPurchase is set, the
			/// dialog is skipped and Yes is returned. The answer and the text shown are written to
			/// the purchase log.
			/// </summary>
			private iDialogResult __ConfirmIntentToPurchase(PurchaseOption mergedOption, string purchaseDescription)
			{
				StringBuilder sb = new StringBuilder();
				sb.Length = 0;
				sb.AppendLine("Please confirm your intent to purchase:");
				sb.AppendLine();
				sb.AppendLine("     " + mergedOption.DisplayName + " (" + mergedOption.Duration.ToString() + ") for " + mergedOption.Price.DisplayValue + ".");
				sb.AppendLine();

				if (mergedOption.SubscriptionType == LSbT.Free &&
					purchaseDescription.Length > 0)
				{
					sb.AppendLine("Options Included:");
					sb.Append(purchaseDescription);
					sb.AppendLine();
				}

				string confirmStr = sb.ToString();

				iDialogResult result = iDialogResult.Yes;
				if (BaseLicenseForm.AutoConfirmPurchase == false)
				{
					iMessageBox.HighlightButtonIndex = 2;
					result = iMessageBox.ShowModal(null, confirmStr, "Purchase Subscription?",
												   iMessageBox.Buttons.YesNo, "Confirm Purchase", "Cancel");
				}

				PurchaseLog.Info("User Prompted to Confirm Purchase: {0}, {1}", result, confirmStr);
				return result;
			}

			/// <summary>
			/// The server must approve first, then the purchase log must upload, before the store
			/// is charged. A failure at either step shows a message and returns before any store
			/// call.
			/// </summary>
			private void __HandlePurchase_UserConfirmed(PurchaseOption mergedOption)
			{				
				UserAccount user = License.Instance.User;

				// (1) Get Server Approval...
				LRC lrc = Server.PurchaseApprove(user, mergedOption);
				if (lrc != LRC.Success)
				{
					PurchaseLog.Warn("Purchase Approval Failed: {0}", lrc);

					// It failed. Record the cause and abort...
					if (lrc == LRC.Rejected)
					{
						iMessageBox.ShowModal(null, 
											  "This purchase request was rejected.  Please Restart iFly and try again, and if the problem persists please contact Skyline Nav support for assistance.", 
											  "Purchase Request Rejected",
											  iMessageBox.Buttons.OK);
					}
					else
					{
						iMessageBox.ShowModal(null, 
											  "This purchase cannot be completed without an Internet connection.  Please try again later.  If this problem persists, please contact Skyline Nav support for assistance.", 
											  "Server Communications Failure - Purchase Approval Failed",
											  iMessageBox.Buttons.OK);
					}
					return;
				}

				PurchaseLog.Info("Purchase Approval Succeeded: {0}", mergedOption);

				// (1.1) Upload results of Logging...
				if (PurchaseLog.UploadBuffer("1_iFlyApproved") == false)
				{
					PurchaseLog.Warn("Purchase Buffer Upload Failed");
					iMessageBox.ShowModal(null, "This purchase cannot be completed without an Internet connection to the iFly server.  Please try again later.  If this problem persists, please contact Skyline Nav support for assistance.", "Server Connect - Buffer Upload Failed", iMessageBox.Buttons.OK);
					return;
				}

				// (2) Purchase Item from Store (and/or Upload Log)...
				AppStore.PurchaseData pd = AppStore.ExecuteInAppPurchase(mergedOption, out string cancelReason);

				PurchaseLog.Info("Purchase Process completed: sub='{0}', purchase='{1}'", mergedOption, pd);
				PurchaseLog.UploadBuffer("3_Completed");

				// (3) Knowledge revealed...
				if (pd == null)
				{
					// Let the user know that their purchase was cancelled...
					iMessageBox.HighlightConfirmButton();
					if (iMessageBox.ShowModal(null,
											  "The following " + mergedOption.Price.DisplayValue + " purchase request was cancelled:\n     " + mergedOption.GetFullName(true) + "\n\nReason: " + cancelReason + "\n\nPlease tap 'Purchase Online' to conduct your purchase through a Web Browser instead.",
											  "Online Purchase Option",
											  iMessageBox.Buttons.OKCancel, "Purchase Online", "Cancel") == iDialogResult.OK)
					{
						iBrowser.OpenBrowser("https://www.skylinenav.example/subscribe");
					}
				}
				else
				{
					var purchaseHandler = new AppStore.PurchaseHandler(this, user);
					// The purchase is applied only when payment is complete and the store accepts
					// the acknowledgement. HandlePurchaseCompleted runs either way.
					if (pd.IsPaymentComplete && AppStore.Instance.AcknowledgePurchase(pd))
					{
						purchaseHandler.ApplyPurchase(pd);
					}
					purchaseHandler.HandlePurchaseCompleted(mergedOption, pd, cancelReason, 3);
				}

				// The form is rebuilt after every outcome past approval, so it reflects whatever
				// the purchase changed.
				ShowNextForm(AccountInformationForm.Create);
			}

			/// <summary>
			/// Loads the store's test state; the form argument is not used.
			/// </summary>
			private void _UserSelectTestMode(IForm form)
			{
				AppStore.TEST.LoadTestState();
			}
		#endregion
	}
}
