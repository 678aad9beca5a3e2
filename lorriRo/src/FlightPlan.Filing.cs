using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using lorriRo.Forms;
using lorriRo.Updating;

namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// The client of the flight service: files, amends, activates, closes and cancels filed
		/// plans and obtains weather briefings for them. Each request is one POST of a JSON object
		/// to UpdaterConstants.FilingServiceUrl + command; the answer is a JSON object whose
		/// "Accepted" says whether the service took the request ("Error" says why not), with the
		/// flight's "FlightID" and "State", and for briefings "Sections" or "Pdf" (base 64).
		/// </summary>
		public static class Filing
		{
			/// <summary>How to reach the flight service by phone, for what the app cannot do online.</summary>
			public const string WxBriefContactInfo = "Leidos Flight Service directly (800-WX-BRIEF)";

			/// <summary>Briefings are asked for as PDF (otherwise as text sections).</summary>
			public static bool AsPDF = true;

			public static int TimeoutMilliseconds = 20000;

			#region Plan data
			/// <summary>
			/// The plan's data as the flight service is sent it, one "name=value" line per field.
			/// A plan whose data string differs from the one last filed needs an amendment.
			/// </summary>
			public static string GetFiledPlanDataString(string ForCaller, FiledPlan fp)
			{
				if (fp == null)
				{
					Log.CodingError("Filing.GetFiledPlanDataString() - null plan: {0}", ForCaller);
					return null;
				}
				var sb = new StringBuilder(512);
				_Add(sb, "Type", fp.Type.ToString());
				_Add(sb, "AircraftID", fp.AircraftID);
				_Add(sb, "AircraftType", fp.AircraftType);
				_Add(sb, "AircraftColor", fp.AircraftColor);
				_Add(sb, "SpecialEquip", fp.SpecialEquip);
				_Add(sb, "SpecialEquipPBN", fp.SpecialEquip_PBN);
				_Add(sb, "SurveilEquip", fp.SurveilEquip);
				_Add(sb, "WakeTurbulence", fp.WakeTurbulence);
				_Add(sb, "AirspeedKnots", fp.AirspeedKnots.ToString());
				_Add(sb, "Departure", fp.DeparturePoint);
				_Add(sb, "DepartureTimeUTC", fp.DepartureTimeUTC.ToString("yyyy-MM-ddTHH:mm:00Z"));
				_Add(sb, "CruiseAltitudeFeet", fp.CruiseAltitudeFeet.ToString());
				_Add(sb, "Route", fp.Route);
				_Add(sb, "Destination", fp.Destination);
				_Add(sb, "FlightDurationMinutes", (fp.FlightDurationMsec / Time.MillisecondsPerMinute).ToString());
				_Add(sb, "FuelOnBoardMinutes", (fp.FuelOnBoardMsec / Time.MillisecondsPerMinute).ToString());
				_Add(sb, "Alternate1", fp.AlternateAirport1);
				_Add(sb, "Alternate2", fp.AlternateAirport2);
				_Add(sb, "Remarks", fp.Remarks);
				_Add(sb, "PilotName", fp.PilotName);
				_Add(sb, "PilotAddress", fp.PilotAddress);
				_Add(sb, "PilotPhoneNumber", fp.PilotPhoneNumber);
				_Add(sb, "PilotHomeBase", fp.PilotHomeBase);
				return sb.ToString();
			}

			private static void _Add(StringBuilder sb, string name, string value)
			{
				sb.Append(name).Append('=').Append((value ?? "").Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
			}
			#endregion

			#region Filing
			public static bool FileFlightPlan(FiledPlan ffp)
			{
				string data = GetFiledPlanDataString("FileFlightPlan", ffp);
				Response rsp = SendWebReq("File", ffp, data);
				if (!_CheckAccepted("File", rsp, ffp))
					return false;

				ffp.FlightID = rsp.FlightID;
				ffp.FileTime = Time.UtcNow;
				ffp.SetLastFFPDataString("FileFlightPlan", data);
				ffp.SetStateAndSave("FileFlightPlan", FiledPlanState.Filed);
				return true;
			}

			/// <summary>
			/// Sends the plan's changed data for a plan already filed. tries is how many times the
			/// request may be sent when the service cannot be reached.
			/// </summary>
			public static bool AmendFlightPlan(string reason, IForm parentForm, FiledPlan ffp, int tries)
			{
				if (!ffp.IsOpen)
				{
					iMessageBox.ShowModal(parentForm, "Only a filed or active flight plan can be amended.", "Amend Flight Plan - Failed", iMessageBox.Buttons.OK);
					return false;
				}
				string data = GetFiledPlanDataString("AmendFlightPlan", ffp);
				Response rsp = null;
				for (int i = 0; i < Math.Max(1, tries); i++)
				{
					rsp = SendWebReq("Amend", ffp, data);
					if (!rsp.CommunicationsFailed)
						break;
				}
				if (!_CheckAccepted("Amend", rsp, ffp, parentForm))
					return false;

				Log.Info("Filing.AmendFlightPlan() - amended: {0}, {1}", reason, ffp);
				ffp.SetLastFFPDataString("AmendFlightPlan", data);
				ffp.Save("AmendFlightPlan", reason);
				return true;
			}

			public static bool ActivateFlightPlan(FiledPlan ffp)
			{
				Response rsp = SendWebReq("Activate", ffp, null);
				if (!_CheckAccepted("Activate", rsp, ffp))
					return false;
				ffp.ActivationTime = Time.UtcNow;
				ffp.SetStateAndSave("ActivateFlightPlan", FiledPlanState.Activated);
				return true;
			}

			public static bool CloseFlightPlan(FiledPlan ffp)
			{
				Response rsp = SendWebReq("Close", ffp, null);
				if (!_CheckAccepted("Close", rsp, ffp))
					return false;
				ffp.CompletionTime = Time.UtcNow;
				ffp.SetStateAndSave("CloseFlightPlan", FiledPlanState.Archived_Closed);
				return true;
			}

			public static bool CancelFlightPlan(FiledPlan ffp)
			{
				Response rsp = SendWebReq("Cancel", ffp, null);
				if (!_CheckAccepted("Cancel", rsp, ffp))
					return false;
				ffp.CompletionTime = Time.UtcNow;
				ffp.SetStateAndSave("CancelFlightPlan", FiledPlanState.Archived_Cancelled);
				return true;
			}

			private static bool _CheckAccepted(string command, Response rsp, FiledPlan ffp, IForm parentForm = null)
			{
				if (rsp.Accepted)
					return true;
				ffp.LastErrorMessage = rsp.Error;
				string msg = rsp.CommunicationsFailed
					? "The flight service could not be reached.  Please check your internet connection, or contact " + WxBriefContactInfo + "."
					: "The flight service refused the request:\n\n   " + rsp.Error;
				iMessageBox.ShowModal(parentForm, msg, command + " Flight Plan - Failed", iMessageBox.Buttons.OK);
				return false;
			}
			#endregion

			#region Briefing
			/// <summary>
			/// Obtains a briefing for the plan (or, with leg > 0, for that leg of it) and keeps it
			/// with the plan, as a PDF or as text sections (AsPDF). onCompleted runs after a
			/// briefing came.
			/// </summary>
			public static bool GetBriefing(IForm parentForm, FiledPlan ffp, Action onCompleted = null, int leg = 0)
			{
				if (ffp.IsTooLateForBriefing || ffp.IsTooEarlyForBriefing)
				{
					iMessageBox.ShowModal(parentForm, ffp.IsTooLateForBriefing
						? "Briefing cannot be created because departure time was more than two hours ago."
						: "Briefing cannot be created more than 25 days in advance.", "Briefing attempt Failed.", iMessageBox.Buttons.OK);
					return false;
				}

				bool asPDF = AsPDF && !CurrentState.Settings.UseLegacyBriefingFormat;
				var extra = new Dictionary<string, object>
				{
					{ "AsPDF", asPDF },
					{ "Leg", leg },
					{ "Corridor", BriefingOptions.Current.Corridor },
					{ "WindsAloftCorridor", BriefingOptions.Current.WindsAloftCorridor },
					{ "Filters", BriefingOptions.Current.Filters.Names },
					{ "EnrouteNav", BriefingOptions.Current.EnrouteNav.Names },
					{ "FDCNotams", BriefingOptions.Current.FDCNotams.Names },
					{ "OptionalProducts", BriefingOptions.Current.OptionalProducts.Names },
				};
				Response rsp = SendWebReq("Briefing", ffp, GetFiledPlanDataString("GetBriefing", ffp), extra);
				if (!_CheckAccepted("Briefing", rsp, ffp, parentForm))
					return false;

				var basis = new FiledData(ffp);
				if (asPDF)
				{
					if (string.IsNullOrEmpty(rsp.Pdf))
					{
						iMessageBox.ShowModal(parentForm, "The flight service returned no briefing.", "Briefing attempt Failed.", iMessageBox.Buttons.OK);
						return false;
					}
					Utilities.Paths.EnsureDirectoryExists(FiledPlan.Storage.BaseFolder);
					string pdfPath = FiledPlan.Storage.BaseFolder + ffp.FilenameBase + ".briefing.pdf";
					File.WriteAllBytes(pdfPath, Convert.FromBase64String(rsp.Pdf));
					ffp.PDFBriefing = new PDFBriefing { TimeStampUTC = Time.UtcNow, Basis = basis, Options = BriefingOptions.Current, PdfPath = pdfPath };
				}
				else
				{
					var briefing = new Briefing { TimeStampUTC = Time.UtcNow, Basis = basis };
					if (rsp.Sections != null)
						briefing.Sections.AddRange(rsp.Sections);
					ffp.XMLBriefing = briefing;
				}
				if (ffp.WasNeverFiled)
					ffp.SetStateAndSave("GetBriefing", FiledPlanState.Unfiled_Brief);
				else
					ffp.SaveIfAllowed("GetBriefing");
				if (onCompleted != null)
					onCompleted();
				return true;
			}
			#endregion

			#region Departure time
			/// <summary>
			/// Lets the user pick the departure time (local). Not earlier than now. onSet gets the
			/// time picked; with save the plan is saved with it.
			/// </summary>
			public static bool UserSelectDepartureTimeLocal(IForm parentForm, FiledPlan ffp, Action<DateTime> onSet = null, bool save = false)
			{
				DateTime now = Time.Now;
				DateTime initial = ffp.DepartureTimeLocal < now ? Utilities.RoundDateTimeTo15Min("UserSelectDepartureTime", now.AddMinutes(30)) : ffp.DepartureTimeLocal;
				var form = TimeDateSelectorForm.Create(parentForm, initial, "Departure Time (Local)", now);
				if (form.ShowDialog() != iDialogResult.OK)
					return false;

				ffp.SetDepartureTimeLocal("UserSelectDepartureTime", form.SelectedDateTime);
				if (save)
					ffp.SaveIfAllowed("UserSelectDepartureTime");
				if (onSet != null)
					onSet(form.SelectedDateTime);
				return true;
			}
			#endregion

			#region Transport
			/// <summary>The flight service's answer.</summary>
			public class Response
			{
				public bool Accepted;
				public string Error;
				public string FlightID;
				public string State;
				public List<Briefing.Section> Sections;
				public string Pdf;
				[Newtonsoft.Json.JsonIgnore]
				public bool CommunicationsFailed;
			}

			/// <summary>
			/// Sends one request about a plan. Never throws: a service that cannot be reached gives
			/// an answer not accepted, with CommunicationsFailed.
			/// </summary>
			public static Response SendWebReq(string command, FiledPlan ffp, string dataString, Dictionary<string, object> extra = null)
			{
				string url = UpdaterConstants.FilingServiceUrl + command;
				try
				{
					var request = new Dictionary<string, object>
					{
						{ "FlightID", ffp.FlightID },
						{ "AircraftID", ffp.AircraftID },
						{ "Data", dataString },
					};
					if (extra != null)
						foreach (var kv in extra)
							request[kv.Key] = kv.Value;
					byte[] body = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(request));

					var req = (HttpWebRequest)WebRequest.Create(url);
					req.Method = "POST";
					req.ContentType = "application/json";
					req.Timeout = TimeoutMilliseconds;
					req.ContentLength = body.Length;
					using (Stream s = req.GetRequestStream())
						s.Write(body, 0, body.Length);

					string text;
					using (var resp = req.GetResponse())
					using (var reader = new StreamReader(resp.GetResponseStream()))
						text = reader.ReadToEnd();
					return Newtonsoft.Json.JsonConvert.DeserializeObject<Response>(text)
						?? new Response { Error = "Empty answer" };
				}
				catch (WebException ex)
				{
					Log.Warn("Filing.SendWebReq() - failed: {0}, {1}", url, ex.Message);
					return new Response { Error = ex.Message, CommunicationsFailed = true };
				}
				catch (Exception ex)
				{
					Log.Error("Filing.SendWebReq() - failed: {0}, {1}", url, ex);
					return new Response { Error = ex.Message, CommunicationsFailed = true };
				}
			}
			#endregion
		}
	}
}
