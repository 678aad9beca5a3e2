using System;
using System.IO;
using System.Net;

using lorriRo.Data;
using lorriRo.Updating;

namespace lorriRo.Licensing
{
	/// <summary>
	/// The client of the licence server: accounts, devices, subscriptions, purchases and the
	/// user-file sync. Each request is one POST of a JsonObject (form field "json") to
	/// LicensingUrl + command; the answer is a JsonObject. An answer carrying "_ErrorCode" is a
	/// refusal (its "_Error" says why); any other answer must carry a valid CRC, or it is not
	/// believed. The server's address is UpdaterConstants.SECURE_PROTOCOL + SITE_BASEURL, which
	/// the WebUpdateConstants.txt setting can point elsewhere.
	/// </summary>
	internal static class Server
	{
		/// <summary>
		/// This program is always the client. The licence classes are shared with the server,
		/// which serialises some fields the client never sees.
		/// </summary>
		public static bool IsThisTheServer { get { return false; } }

		public static string LicensingPath = "/desktopmodules/licensing/";
		public static int TimeoutMilliseconds = 10000;

		public static string LicensingUrl
		{
			get { return UpdaterConstants.SECURE_PROTOCOL + UpdaterConstants.SITE_BASEURL + LicensingPath; }
		}

		#region Response
		internal class Response
		{
			public LRC Code;
			public JsonObject Data;
			public string Error;

			public override string ToString()
			{
				return "Response[" + Code + (string.IsNullOrEmpty(Error) ? "" : ", " + Error) + "]";
			}
		}
		#endregion

		#region Entry checks (no server call)
		public static bool CouldBeValidEmail(string email)
		{
			if (string.IsNullOrEmpty(email) || email.Length < 5 || email.Contains(" "))
				return false;
			int at = email.IndexOf('@');
			if (at < 1 || at != email.LastIndexOf('@'))
				return false;
			int dot = email.LastIndexOf('.');
			return dot > at + 1 && dot < email.Length - 1;
		}

		public static bool CouldBeValidPassword(string password)
		{
			return !string.IsNullOrEmpty(password) && password.Length >= 4;
		}

		public static bool CouldBeValidLogin(string email, string password)
		{
			return CouldBeValidEmail(email) && CouldBeValidPassword(password);
		}
		#endregion

		#region Users
		/// <summary>
		/// Logs in with an email and an encrypted password, or with the security token of an
		/// earlier login. Nothing is sent when the entries cannot be valid.
		/// </summary>
		public static LoginResult UserLogin(string email, string encryptedPassword, string securityToken)
		{
			var result = new LoginResult(email, encryptedPassword, securityToken);
			if (!result.CouldEmailBeValid || (!result.CouldPasswordBeValid && string.IsNullOrEmpty(securityToken)))
				return result;

			var request = new JsonObject();
			request.Add("Email", email);
			request.Add("EncryptedPassword", encryptedPassword);
			request.Add("SecurityToken", securityToken);
			request.Add("DeviceID", _LocalDeviceID);
			Response rsp = _Send("UserLogin", request);

			UserAccount account = null;
			bool exists = false;
			if (rsp.Code == LRC.Success)
			{
				account = new UserAccount();
				account.JsonDeserialize(rsp.Data);
				if (string.IsNullOrEmpty(account.Email))
					account.Email = email;
				exists = true;
			}
			else if (rsp.Code == LRC.Rejected)
			{
				string val;
				exists = rsp.Data.TryGetValue("UserExists", out val) && val == "True";
			}
			result.OnLoginAttempted(rsp.Code, exists, account);
			return result;
		}

		public static LoginResult UserLogin(UserAccount account)
		{
			return UserLogin(account.Email, account.EncryptedPassword, account.SecurityToken);
		}

		/// <summary>Success when an account with this email is registered, Rejected when not.</summary>
		public static LRC UserExists(string email)
		{
			var request = new JsonObject();
			request.Add("Email", email);
			return _Send("UserExists", request).Code;
		}

		/// <summary>Asks the server to email a password-reset link.</summary>
		public static LRC UserPasswordReset(string email)
		{
			var request = new JsonObject();
			request.Add("Email", email);
			return _Send("UserPasswordReset", request).Code;
		}

		public static LRC UserRegister(UserAccount account)
		{
			var request = new JsonObject();
			account.JsonSerializeForUpdate(request);
			Response rsp = _Send("UserRegister", request);
			if (rsp.Code == LRC.Success)
			{
				account.JsonDeserialize(rsp.Data);
				account.ExistsOnServer = true;
			}
			return rsp.Code;
		}

		public static LRC UserPasswordChange(UserAccount account, string newEncryptedPassword)
		{
			var request = new JsonObject();
			account.JsonSerializeForLogin(request);
			request.Add("NewEncryptedPassword", newEncryptedPassword);
			Response rsp = _Send("UserPasswordChange", request);
			if (rsp.Code == LRC.Success)
				account.EncryptedPassword = newEncryptedPassword;
			return rsp.Code;
		}

		public static LRC UserEmailChange(UserAccount account, string newEmail)
		{
			var request = new JsonObject();
			account.JsonSerializeForLogin(request);
			request.Add("NewEmail", newEmail);
			Response rsp = _Send("UserEmailChange", request);
			if (rsp.Code == LRC.Success)
				account.Email = newEmail;
			return rsp.Code;
		}

		/// <summary>
		/// Reads the account (subscription, devices) back from the server. On any failure the
		/// account stays as it was.
		/// </summary>
		public static void UserRefresh(UserAccount account)
		{
			if (account == null)
				return;
			var request = new JsonObject();
			account.JsonSerializeForLogin(request);
			Response rsp = _Send("UserRefresh", request);
			if (rsp.Code == LRC.Success)
				account.JsonDeserialize(rsp.Data);
		}

		public static void ErrorReport(UserAccount account, string message)
		{
			var request = new JsonObject();
			if (account != null)
				account.JsonSerializeEmail(request);
			request.Add("DeviceID", _LocalDeviceID);
			request.Add("Message", message);
			Response rsp = _Send("ErrorReport", request);
			if (rsp.Code != LRC.Success)
				Log.Warn("Server.ErrorReport() - not delivered: {0}, {1}", rsp, message);
		}

		public static LRC SendPurchaseLog(string phase, string contents)
		{
			var request = new JsonObject();
			request.Add("DeviceID", _LocalDeviceID);
			request.Add("Phase", phase);
			request.Add("Contents", contents);
			return _Send("PurchaseLog", request).Code;
		}
		#endregion

		#region Devices and subscriptions
		/// <summary>
		/// Registers this device with the server. device is the local device record, updated
		/// with the server's answer (its trial dates) when the server accepts it.
		/// </summary>
		public static void DeviceRegister(out DeviceInfo device)
		{
			device = DeviceInfo.CreateLocal();
			var request = new JsonObject();
			device.JsonSerializeForUpdate(request);
			Response rsp = _Send("DeviceRegister", request);
			if (rsp.Code == LRC.Success)
				device.JsonDeserialize(rsp.Data);
			else
				Log.Warn("Server.DeviceRegister() - {0}", rsp);
		}

		/// <summary>
		/// Sends the device record (usage counts, email, software version) and takes the
		/// server's answer (trial dates, required software version) into it.
		/// </summary>
		public static void DeviceUpdate(DeviceInfo device)
		{
			if (device == null)
				return;
			var request = new JsonObject();
			device.JsonSerializeForUpdate(request);
			Response rsp = _Send("DeviceUpdate", request);
			if (rsp.Code == LRC.Success)
			{
				device.JsonDeserialize(rsp.Data);
				device.UsagesSinceLastDataUpdate = 0;
			}
			else
				Log.Warn("Server.DeviceUpdate() - {0}", rsp);
		}

		public static LRC SubscriptionRemoveDevice(UserAccount account, DeviceInfo device)
		{
			var request = new JsonObject();
			account.JsonSerializeForDeviceChange(request);
			device.JsonSerializeID(request);
			Response rsp = _Send("SubscriptionRemoveDevice", request);
			if (rsp.Code == LRC.Success)
				account.JsonDeserialize(rsp.Data);
			return rsp.Code;
		}

		/// <summary>Moves the subscription of one account (with this device) to another account.</summary>
		public static LRC SubscriptionTransfer(UserAccount fromAccount, UserAccount toAccount, DeviceInfo device)
		{
			var request = new JsonObject();
			fromAccount.JsonSerializeForDeviceChange(request);
			request.Add("ToEmail", toAccount.Email);
			request.Add("ToEncryptedPassword", toAccount.EncryptedPassword);
			device.JsonSerializeID(request);
			Response rsp = _Send("SubscriptionTransfer", request);
			if (rsp.Code == LRC.Success)
				toAccount.JsonDeserialize(rsp.Data);
			return rsp.Code;
		}

		public static Response SubmitActivationCode(UserAccount account, string activationCode)
		{
			var request = new JsonObject();
			account.JsonSerializeForLogin(request);
			request.Add("ActivationCode", activationCode);
			return _Send("SubmitActivationCode", request);
		}
		#endregion

		#region Purchases
		/// <summary>Asks whether the account may buy this option now (before the store is asked).</summary>
		public static LRC PurchaseApprove(UserAccount account, PurchaseOption option)
		{
			var request = new JsonObject();
			account.JsonSerializeForLogin(request);
			option.JsonSerializeForValidation(request);
			return _Send("PurchaseApprove", request).Code;
		}

		/// <summary>
		/// Has the server check a store purchase and add it to the account's subscription.
		/// errorText is the server's reason when it refuses.
		/// </summary>
		public static LRC PurchaseApply(UserAccount account, DeviceInfo device, AppStore.PurchaseData purchase, out string errorText)
		{
			var request = new JsonObject();
			account.JsonSerializeForLogin(request);
			device.JsonSerializeID(request);
			purchase.JsonSerializeForValidation(request);
			Response rsp = _Send("PurchaseApply", request);
			errorText = rsp.Error ?? "";
			if (rsp.Code == LRC.Success)
				account.JsonDeserialize(rsp.Data);
			return rsp.Code;
		}
		#endregion

		#region User files
		public static LRC GetUserDevices(string email, string securityToken, out DeviceSynch.UserDeviceList list)
		{
			list = new DeviceSynch.UserDeviceList { Email = email, SecurityToken = securityToken };
			var request = new JsonObject();
			list.JsonSerialize(request);
			Response rsp = _Send("GetUserDevices", request);
			if (rsp.Code == LRC.Success)
				list.JsonDeserialize(rsp.Data);
			return rsp.Code;
		}

		public static LRC GetUserManifest(string email, string securityToken, string deviceID, DeviceSynch.ServerPath path, out DeviceSynch.UserManifest manifest)
		{
			manifest = new DeviceSynch.UserManifest { Email = email, SecurityToken = securityToken, DeviceID = deviceID, ServerPath = path };
			var request = new JsonObject();
			manifest.JsonSerialize(request);
			Response rsp = _Send("GetUserManifest", request);
			if (rsp.Code == LRC.Success)
				manifest.JsonDeserialize(rsp.Data);
			return rsp.Code;
		}

		/// <summary>
		/// Announces an upload; the answer's GUID names the upload at UserUploadRequestUrl.
		/// </summary>
		public static LRC UploadUserFile(string email, string securityToken, string deviceID, DeviceSynch.ServerPath path, long modDateTicks, string filename, out DeviceSynch.UserFileInfo info)
		{
			info = new DeviceSynch.UserFileInfo { Email = email, SecurityToken = securityToken, DeviceID = deviceID, ServerPath = path, ModDateTicks = modDateTicks, Filename = filename };
			return _SendFileRequest("UploadUserFile", info);
		}

		public static LRC DownloadUserFile(string email, string securityToken, string deviceID, DeviceSynch.ServerPath path, string filename, out DeviceSynch.UserFileInfo info)
		{
			info = new DeviceSynch.UserFileInfo { Email = email, SecurityToken = securityToken, DeviceID = deviceID, ServerPath = path, Filename = filename };
			return _SendFileRequest("DownloadUserFile", info);
		}

		public static LRC DeleteUserFile(string email, string securityToken, string deviceID, DeviceSynch.ServerPath path, string filename, out DeviceSynch.UserFileInfo info)
		{
			info = new DeviceSynch.UserFileInfo { Email = email, SecurityToken = securityToken, DeviceID = deviceID, ServerPath = path, Filename = filename };
			return _SendFileRequest("DeleteUserFile", info);
		}

		private static LRC _SendFileRequest(string command, DeviceSynch.UserFileInfo info)
		{
			var request = new JsonObject();
			info.JsonSerialize(request);
			Response rsp = _Send(command, request);
			if (rsp.Code == LRC.Success)
				info.JsonDeserialize(rsp.Data);
			return rsp.Code;
		}
		#endregion

		#region Transport
		private static string _LocalDeviceID
		{
			get { return License.Instance != null ? License.Instance.DeviceID : DeviceInfo.GetLocalDeviceID(); }
		}

		/// <summary>
		/// Posts one request and reads the answer. Never throws: a server that cannot be reached
		/// gives CommunicationsFailed, an answer with "_ErrorCode" gives that code (Rejected
		/// when it names none we know), an answer without a valid CRC gives CommunicationsFailed.
		/// </summary>
		private static Response _Send(string command, JsonObject request)
		{
			string url = LicensingUrl + command;
			try
			{
				string body = "json=" + Uri.EscapeDataString(request.ToJsonString(true));
				var req = (HttpWebRequest)WebRequest.Create(url);
				req.Method = "POST";
				req.Timeout = TimeoutMilliseconds;
				req.ContentType = "application/x-www-form-urlencoded";
				req.ContentLength = body.Length;
				using (var writer = new StreamWriter(req.GetRequestStream()))
					writer.Write(body);

				string text;
				using (var resp = req.GetResponse())
				using (var reader = new StreamReader(resp.GetResponseStream()))
					text = reader.ReadToEnd();
				return _ReadResponse(command, text);
			}
			catch (WebException ex)
			{
				var httpResp = ex.Response as HttpWebResponse;
				if (httpResp != null)
				{
					try
					{
						using (var reader = new StreamReader(httpResp.GetResponseStream()))
							return _ReadResponse(command, reader.ReadToEnd());
					}
					catch { }
				}
				Log.Warn("Server.{0}() - failed: {1}, {2}", command, url, ex.Message);
				return new Response { Code = LRC.CommunicationsFailed, Data = new JsonObject(), Error = ex.Message };
			}
			catch (Exception ex)
			{
				Log.Error("Server.{0}() - failed: {1}, {2}", command, url, ex);
				return new Response { Code = LRC.CommunicationsFailed, Data = new JsonObject(), Error = ex.Message };
			}
		}

		private static Response _ReadResponse(string command, string text)
		{
			JsonObject data = JsonObject.CreateFromJsonString(text, false);
			string code, error;
			data.TryGetValue(JsonObject.ErrorKey, out error);
			if (data.TryGetValue(JsonObject.ErrorCodeKey, out code))
			{
				LRC lrc;
				if (!Enum.TryParse(code, out lrc) || lrc == LRC.Success)
					lrc = LRC.Rejected;
				Log.Info("Server.{0}() - {1}: {2}", command, lrc, error);
				return new Response { Code = lrc, Data = data, Error = error ?? code };
			}
			if (!data.CheckCRC())
			{
				_OnBadCRC(command);
				return new Response { Code = LRC.CommunicationsFailed, Data = new JsonObject(), Error = "CRC for this answer is incorrect." };
			}
			return new Response { Code = LRC.Success, Data = data };
		}

		private static void _OnBadCRC(string command)
		{
			License.ExperiencedCRCError = true;
			Log.Error("Server.{0}() - answer with a bad CRC refused.", command);
		}
		#endregion
	}
}
