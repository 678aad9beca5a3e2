/*
 * Links the app to a web flight planner account and pulls that account's flights into local .ifp
 * flight plan files. Account state lives in the iFP_Data setting: an auto-sync flag character, the
 * security token, the last characters of the device ID, a '|' and the username. WebSignInWithToken
 * trades the stored token for session cookies kept in s_LoginCookies, and GetFlights requests then
 * send those cookies. A sync asks for flights changed since the stored sync time and decides which
 * local files to delete and which plans to save. Only after that does it write the files and the
 * new sync time, either inline or from a background thread followed by a UI-tick callback.
 */
using lorriRo.Data;
using lorriRo.Licensing;
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using lorriRo.Application;
using System.Net;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;
using Utilities = lorriRo.Utilities;
using Newtonsoft.Json;

namespace lorriRo.Application
{
  class solmeDexPlannerSync
  {
    /// <summary>
    /// Marks plan files that came from the planner; the text after it, up to the .ifp extension, is
    /// the flight ID used for matching.
    /// </summary>
    private static readonly string s_iFP_NameSuffix = " - iFP_";

    public static bool IsLoggedIn() {
      return (!string.IsNullOrEmpty(CurrentState.Settings.iFP_Data));
    }

    public static bool IsAutoSyncOn() {
      string iFP_Data = CurrentState.Settings.iFP_Data;
      if (string.IsNullOrEmpty(iFP_Data) || iFP_Data.Length < 1)
        return true;  // auto-sync default is ON

      // use the first character of the prefix to store the on/off status
      if (iFP_Data[0] == '+')
        return true;
      else
        return false;
    }

    /// <summary>
    /// Returns the authentication token from a successful SignIn reply, or null after logging the
    /// error. The credentials go into the body as a JSON fragment that __SendWebReq wraps in
    /// braces.
    /// </summary>
    public static string WebSignIn(string username, string password) {
      string str = "\"userID\":\"" + username + "\", \"password\":\"" + password + "\"";
      var resp = _SendWebReq("SignIn", str);
      JObject jObj;
      string errMsg;
      if (_GetDataFromJsonResponse(resp, out jObj, out errMsg)) {
        JToken securityToken;
        if (jObj.TryGetValue("authenticationToken", out securityToken)) {
          return securityToken.ToString();
        }
      }
      Log.WarnLimited("solmeDexPlanner.WebSignIn() - failed: {0}", errMsg);
      return null;
    }

    public static void WebSignout() {
      // Clears the cookies, the stored account data and the last sync time together, so the next
      // GetFlights request sends lastSyncDate 0.
      s_LoginCookies = null;
      CurrentState.Settings.iFP_Data = null;
      CurrentState.Settings.Save();
      CurrentState.PersistentState2.LastSyncSecondsFor_iFP = 0;
      CurrentState.PersistentState2.Save();
    }

    /// <summary>
    /// Returns NULL if there is a network failure and SignInWithToken can't be determined.
    /// </summary>
    public static bool? WebSignInWithToken() {
      var success = _WebSignInWithToken();
      // A null result is passed on unchanged so that a network failure does not log the user out;
      // only a definite false signs out.
      if (success == null)
        return null;

      if (success.Value == true)
        return true;

      // sign-out (required by iFP).
      if (IsLoggedIn())
        WebSignout();
      return false;
    }

    private static bool? _WebSignInWithToken() {
      // first get security token.
      string secToken = _GetSecurityToken();

      // A missing token or a device-ID mismatch counts as a definite failure, which makes
      // WebSignInWithToken sign out.
      if (string.IsNullOrEmpty(secToken))
        return false;

      // use a fresh cookie container; it is kept only after a successful sign-in
      var cookies = new CookieContainer();

      var resp = _SendWebReq("SignInWithAuthenticationToken", "\"authenticationToken\":\"" + secToken + "\"", cookies);

      // check for network or application exception
      if (resp.JsonString == null)
        return null;

      // The reply carries its payload as an escaped JSON string under 'd', so the status is
      // matched in its escaped form; status 0 means success.
      if (!resp.JsonString.Contains("\\\"status\\\":0,")) {
        Log.Warn("solmeDexPlanner.GetJsonResposne() - failed status: {0}", resp.JsonString);
        return false;
      }

      // The cookies become the shared session only here, so a failed attempt leaves any earlier
      // session in place.
      s_LoginCookies = cookies;
      return true;
    }

    /// <summary>
    /// Session cookies sent with GetFlights; this is null until a token sign-in succeeds and is set
    /// back to null by sign-out.
    /// </summary>
    public static CookieContainer s_LoginCookies;

    public static void StartSynchronizeFlights(Action<string, int, int> callbackOnDone) {
      // The sync runs on a below-normal-priority thread, and the file changes and the callback are
      // deferred to Platform.Instance.ExecuteOnNextTick.
      Thread thrd = new Thread(() => _SynchronizeFlightsWithCallback(callbackOnDone));
      thrd.Priority = ThreadPriority.BelowNormal;
      thrd.Start();
    }

    private static void _SynchronizeFlightsWithCallback(Action<string, int, int> callbackOnDone) {
      string errMsg = _SynchronizeFlights(out var secondsSinceStart, out var fpList, out var plansToDelete, out var numPlansDeleted, out var numPlansAdded);
      // update the plans on the UI thread
      Platform.Instance.ExecuteOnNextTick(() => {
        // On an error nothing is deleted or saved and the stored sync time is kept, so the next
        // sync asks for the same period again.
        if (errMsg == null)
          _DeployFlightPlans(secondsSinceStart, fpList, plansToDelete);

        if (callbackOnDone != null)
          callbackOnDone(errMsg, fpList?.Count ?? 0, plansToDelete.Count);
      });
    }

    public static string SynchronizeFlights(out int plansUpdated, out int plansDeleted, out int plansAdded) {
      var errMsg = _SynchronizeFlights(out var secondsSinceStart, out var fpList, out var plansToDelete, out plansDeleted, out plansAdded);
      // Counted before deployment, while the old files still exist to compare against. fpList is
      // null when the request or the parse failed early.
      plansUpdated = (fpList != null)? _DeterminePlansUpdated(fpList) : 0;
      if (errMsg == null)
        _DeployFlightPlans(secondsSinceStart, fpList, plansToDelete);
      return errMsg;
    }

    /// <summary>
    /// A plan counts as updated when a saved plan with the same name exists and its DataString plus
    /// PlatesData differs. New plans are not counted here.
    /// </summary>
    private static int _DeterminePlansUpdated(List<FlightPlan> fpList) {
      int plansUpdated = 0;
      foreach (var fp in fpList) {
        string fpName = fp.DataString + fp.PlatesData;
        var existingPlan = FlightPlan.LoadByName(fp.Name, false);
        if (existingPlan != null) {
          var existingFPDataStr = existingPlan.DataString + existingPlan.PlatesData;
          if (fpName != existingFPDataStr)
            plansUpdated++;
        }
      }
      return plansUpdated;
    }

    private static void _DeployFlightPlans(long secondsSinceStart, List<FlightPlan> fpList, List<string> plansToDelete) {
      // Deletions run before saves; replaced plans are in this list too, and a failed delete is
      // only logged.
      foreach(var fpFile in plansToDelete) {
        if (!Utilities.Paths.TryDeleteFile(fpFile))
          Log.Warn("solmeDexPlanner.DeployFlightPlans() - failed to delete obsolete plan: {0}", fpFile);
      }
      foreach (var fp in fpList) 
        fp.Save();

      // The sync time is stored only after the files are written, so a failure before this point
      // makes the next sync repeat the same period.
      lorriRo.Data.PersistentState2.Instance.LastSyncSecondsFor_iFP = secondsSinceStart;
      lorriRo.Data.PersistentState2.Instance.Save();
    }

#region Private Methods

    private static string _SynchronizeFlights(out long secondsSinceStart, out List<FlightPlan> fpList, out List<string> plansToDelete, out int plansDeleted, out int plansAdded) {
      plansAdded = 0;
      plansDeleted = 0;
      fpList = null;
      // Starts from the last stored sync time; a successful reply replaces it with the server's
      // syncDate.
      secondsSinceStart = CurrentState.PersistentState2.LastSyncSecondsFor_iFP;
      plansToDelete = new List<string>();

      var fpResp = _SendWebReq("GetFlights", "\"lastSyncDate\":\"" + secondsSinceStart.ToString() + "\"", s_LoginCookies);
      JObject jObj;
      string errMsg;
      if (!_GetDataFromJsonResponse(fpResp, out jObj, out errMsg)) {
        return errMsg;
      }

      if (jObj == null) {
        return "Flight Plan Sync Failed";
      }

      var validFlightIDs = jObj["validFlightIDs"];
      var validIDarray = validFlightIDs as JArray;
      if (validIDarray == null) {
        Log.Error("SynchronizeFlights() - failed to get back 'validFlightIDs'.");
        return "ValidFlightID's data not found.";
      }
      // json array of string numbers to C# array of strings
      var validList = new List<string>(validIDarray.Count);
      foreach (var idString in validIDarray) {
        validList.Add(idString.ToString());
      }

      // Sorting makes duplicate handling stable: for each ID the first file in path order is kept
      // and later files are deleted.
      var existingFilePaths = Directory.GetFiles(FlightPlan.SaveFolder, "*.ifp");
      Array.Sort(existingFilePaths);
      var existingFPList = new List<string>();
      var duplicateFPList = new List<string>();
      foreach (var planPath in existingFilePaths) {
        var nameSuffixidx = planPath.IndexOf(s_iFP_NameSuffix);
        if (nameSuffixidx < 0)
          continue;
        // For example, for a path ending "Plan - iFP_1234567.ifp" the ID taken is "1234567", the
        // characters between the suffix and the four-character extension.
        var iFpIndex = nameSuffixidx + s_iFP_NameSuffix.Length;
        var iFPCount = planPath.Length - iFpIndex - 4;  // 4 for the ".ifp" suffix"
        var currentIDStr = planPath.Substring(iFpIndex, iFPCount);
        // Local files whose ID the server no longer lists as valid are queued for deletion.
        if (!validList.Contains(currentIDStr)) {
          plansDeleted++;
          plansToDelete.Add(planPath);
        }
        else if (duplicateFPList.Contains(currentIDStr)) {
          // remove duplicate plans from device
          plansDeleted++;
          Log.Warn("solmeDexPlannerSync.Sync() - Deleting plan with duplicate ID: {0}, {1}", currentIDStr, planPath);
          plansToDelete.Add(planPath);
        }
        else {
          existingFPList.Add(planPath);
        }
        // Every ID seen is recorded, including IDs of files being deleted, so later files with
        // that ID are treated as duplicates.
        duplicateFPList.Add(currentIDStr);
      }

      // get new time sync
      JToken syncDate;
      jObj.TryGetValue("syncDate", out syncDate);
      // The new sync time is parsed here but is saved only by _DeployFlightPlans.
      secondsSinceStart = long.Parse(syncDate.ToString());

      JToken flights;
      jObj.TryGetValue("flights", out flights);
      var fplist = flights as JArray;
      var sb = new StringBuilder();
      fpList = new List<FlightPlan>();
      // Each received flight is converted on its own, so an exception is logged and skips only
      // that flight.
      foreach (var fpObj in fplist) {
        try {
          var contentObj = fpObj as JObject;
          JToken flightID;
          contentObj.TryGetValue("flightID", out flightID);
          JToken takeoff;
          contentObj.TryGetValue("fromLocation", out takeoff);
          JToken landing;
          contentObj.TryGetValue("toLocation", out landing);
          JToken route;
          contentObj.TryGetValue("flightRoute", out route);
          JToken altitude;
          contentObj.TryGetValue("altitude", out altitude);
          FlightPlanLoader.ProcedureSpec dpSpec, starSpec, aproachSpec;
          string fpStr = _ComposeFlightString(sb, flightID.ToString(), takeoff.ToString(), landing.ToString(), route.ToString(), altitude.ToString(), out dpSpec, out starSpec, out aproachSpec);
          FlightPlan fp = FlightPlanLoader.LoadFlightPlan("iFP", fpStr, false, dpSpec, starSpec, null);
          // Plans that fail to load or have an empty route are dropped and not counted.
          if (fp != null &&  fp.Route.Count > 0) {
            var idStr = flightID.ToString();
            // The file name keeps at most the last seven ID characters; for example, 123456789
            // becomes 3456789.
            if (idStr.Length > 7)
              idStr = idStr.Substring(idStr.Length - 7);
            fp.Name = "_" + FlightPlan.AutoName(fp) + s_iFP_NameSuffix + idStr;
            fpList.Add(fp);

            // delete old flight plans
            var deleteFPPath = _FindPlanByID(flightID.ToString(), existingFPList);
            if (deleteFPPath != null)
              plansToDelete.Add(deleteFPPath);
            else
              plansAdded++;
          }
        }
        catch (Exception ex) {
          Log.ErrorLimited("SyncFlights() - exception: {0}", ex);
        }
      }

      return null;
    }

    private static string _FindPlanByID(string flightID, List<string> currentPlans) { 
      // Matches on the end of the path, so the folder and the plan's automatic name part are
      // ignored.
      string ifpSuffix = s_iFP_NameSuffix + flightID + ".ifp";
      foreach(var path in currentPlans) {
        if (path.EndsWith(ifpSuffix))
          return path;
      }
      return null;
    }

    /// <summary>
    /// Builds a query-style route string and takes the departure and arrival procedures from the
    /// first and last route items. For example, takeoff KAAA, route "DP1.FIXA V1 FIXB.STAR2",
    /// landing KBBB and altitude 8000 give "route=KAAA+FIXA+V1+FIXB+KBBB&amp;altitude=8000". That
    /// route yields departure DP1 with transition FIXA and arrival STAR2 with transition FIXB, and
    /// approach is always left null.
    /// </summary>
    private static string _ComposeFlightString(StringBuilder sb, string id, string takeoff, string landing, string route, string altitude, out FlightPlanLoader.ProcedureSpec departure, out FlightPlanLoader.ProcedureSpec arrival, out FlightPlanLoader.ProcedureSpec approach) {
      departure = null;
      arrival = null;
      approach = null;
      // The sync loop reuses one builder across calls, so it is emptied first.
      sb.Length = 0;
      sb.Append("route=");
      sb.Append(takeoff);
      if (route.Length > 0) {
        // Spaces and '+' both separate route items.
        route = route.Replace(' ', '+');
        var parts = route.Split('+');
        int partNumber = 0;
        foreach (var part in parts) {
          partNumber++;
          string sub = part;
          // Items with a '/' after their first character are copied unchanged. A dot counts as a
          // procedure separator only when there is text on both sides of it.
          if (part.IndexOf('/') <= 0) {
            int dotIdx = part.IndexOf('.');
            if (dotIdx >= 0 && dotIdx < part.Length - 1) {
              string lhs = part.Substring(0, dotIdx);
              string rhs = part.Substring(dotIdx + 1);
              if (partNumber == 1) {
                departure = new FlightPlanLoader.ProcedureSpec() { ProcedureName = lhs, TransitionName = rhs };
                sub = rhs;
              }
              else if (partNumber == parts.Length) {
                arrival = new FlightPlanLoader.ProcedureSpec() { ProcedureName = rhs, TransitionName = lhs };
                sub = lhs;
              }
            }
          }
          sb.Append("+");
          sb.Append(sub);
        }
      }
      sb.Append("+");
      sb.Append(landing);
      sb.Append("&altitude=");
      sb.Append(altitude);
      return sb.ToString();
    }

    private static string _GetSecurityToken() {
      // For example, with device ID ABCDEFGHIJ and data "+TOKENDEFGHIJ|pilot", '|' is at 13 and
      // the seven-character tail starting at 6 matches. The token returned is then "TOKEN".
      string prfs = CurrentState.Settings.iFP_Data;
      if (string.IsNullOrEmpty(prfs))
        return null;

      var idx = prfs.IndexOf('|');
      if (idx < 0)
        return null;

      string devID = lorriRo.Licensing.DeviceInfo.GetLocalDeviceID();
      // A device ID shorter than seven characters is compared whole.
      int len = Math.Min(7, devID.Length);
      var devIDEnd = devID.Substring(devID.Length - len);
      int idx2 = idx - len;
      var storedTail = prfs.Substring(idx2, len);
      if (storedTail != devIDEnd) {
        Log.Error("solmeDexPlanner.GetSecurityToken() - failed to match device ID's: {0}, {1} != {2}",
          devID, storedTail, devIDEnd);
        return null;
      }

      // throw away everything after
      return prfs.Substring(1, idx2-1);
    }

    /// <summary>
    /// Returns NULL if logged out.
    /// </summary>
    public static string GetUsername() {
      string prfs = CurrentState.Settings.iFP_Data;
      if (string.IsNullOrEmpty(prfs))
        return null;

      var idx = prfs.IndexOf('|');
      // A '|' as the last character means there is no username.
      if (idx < 0 || idx >= prfs.Length-1)
        return null;

      return prfs.Substring(idx + 1);
    }

    /// <summary>
    /// Parses a two-level reply in which the outer 'd' value is itself JSON text holding status,
    /// data and messages. It succeeds only when status is 0 and data is present, and returns data
    /// as a JObject, which is null if data is not an object. Otherwise errMsg joins all message
    /// texts with newlines or falls back to a generic text, and the failure is logged.
    /// </summary>
    private static bool _GetDataFromJsonResponse(Response resp, out JObject result, out string errMsg) {
      errMsg = null;
      result = null;
      try {
        const string daKey = "d";
        object jsonObj;
        var respDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(resp.JsonString);
        if (!respDict.TryGetValue(daKey, out jsonObj)) {
          Log.Warn("solmeDexPlanner.GetJsonResposne() - failed parse 'd': {0}", resp.JsonString);
          return false;
        }

        const string statusKey = "status";
        // 'd' holds JSON text rather than an object, so it is deserialized a second time.
        var finalDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonObj.ToString());
        object status;
        if (finalDict.TryGetValue(statusKey, out status) && status.ToString() == "0") {
          object dataObj;
          if (finalDict.TryGetValue("data", out dataObj)) {
            result = dataObj as JObject;
            return true;
          }
        }
        object messageArrayObj;
        // expect back object with: { status (bool), data, messages[] } e.g., { "returnStatus": false, "messages": [{"messageType":3,"message":"ERROR MESSAGE"}] }
        if (finalDict.TryGetValue("messages", out messageArrayObj)) {
          JArray jsonArray = messageArrayObj as JArray;
          if (jsonArray.Count > 0) {
            string daMsgs = null;
            foreach (var container in jsonArray) {
              var containerToken = (JContainer)container;
              var msgObj = containerToken.SelectToken("message");
              if (msgObj != null) {
                if (daMsgs == null)
                  daMsgs = msgObj.ToString();
                else
                  daMsgs += "\n" + msgObj.ToString();
              }
            }
            if (daMsgs != null)
              errMsg = daMsgs;
          }
          if (errMsg == null)
            errMsg = "Unspecified Failure in Response";
        }
        else {
          errMsg = "Unspecified Failure";
        }

      } catch (Exception e) {
        errMsg = "Application Exception occurred: " + e.Message;
      }
      if (errMsg == null)
        errMsg = "Unspecified Failure";
      Log.Warn("solmeDexPlanner.GetJsonResposne() - failure: {0}\n{1}", errMsg, resp.JsonString);
      return false;
    }

    /// <summary>
    /// Wraps a raw reply. CreateError builds one with a null JsonString and a preset returnMessage,
    /// which is how a failed transport shows up to callers.
    /// </summary>
    class Response
    {
      public static Response CreateError(string errorMessage) {
        return new Response(null) { _data = JsonObject.CreateDefinedObject("returnMessage", errorMessage) };
      }

      public Response(string jsonString) {
        JsonString = jsonString;
        // An empty reply sets ReturnStatus to false without any parsing.
        if (string.IsNullOrEmpty(jsonString))
          _status = false;
      }

      public override string ToString() { return "Resp[" + JsonString + "]"; }

      public JsonObject Data {
        get {
          // Parsed on first access and then cached.
          if (_data == null)
            _data = JsonObject.CreateFromJsonString(JsonString, false);
          return _data;
        }
      }
      public bool ReturnStatus {
        get {
          if (!_status.HasValue) {
            string returnStatus;
            Data.TryGetValue("returnStatus", out returnStatus);
            // Only a returnStatus that reads "true" in any letter case counts as success, and the
            // result is cached.
            _status = returnStatus != null && returnStatus.ToLower() == "true";
          }
          return _status.Value;
        }
      }
      public readonly string JsonString;
      private JsonObject _data;
      private bool? _status;
    }


    private static Response _SendWebReq(string methodName, string dataStr, CookieContainer cookies = null) {
      Response resp = null;
      // On the UI thread the request runs through ExecuteLongAction, while other threads call it
      // directly; both use a 12-second timeout.
      if (CurrentState.IsUIThread) {
        Platform.Instance.ExecuteLongAction("FFP." + methodName, () => {
          resp = _SendWebReq(methodName, dataStr, 12000, cookies);
        });
      }
      else {
        resp = _SendWebReq(methodName, dataStr, 12000, cookies);
      }
      return resp;
    }

    private static Response _SendWebReq(string methodName, string dataStr, int msecTimeout, CookieContainer cookies) {
      try {
        // set the service security protocol
        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        Response resp;
        __SendWebReq(methodName, dataStr, msecTimeout, cookies, out resp);
        return resp;
      }
      catch (Exception ex) {
        Log.Error("Error on _SendWebReq(): {0}", ex);
        // Exceptions not handled further down are logged and give a null Response.
        return null;
      }
      finally {
        // TLS 1.2 is set on the process-wide ServicePointManager again on the way out, including
        // after an exception.
        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      }
    }

    private static bool __SendWebReq(string methodName, string dataStr, int msecTimeout, CookieContainer cookies, out Response response) {
      WebResponse resp = null;
      try {
        resp = __SendWebReq(methodName, dataStr, msecTimeout, cookies);

        // process response
        var sr = new StreamReader(resp.GetResponseStream());
        string str = sr.ReadToEnd();
        sr.Close();
        // The body is HTML-decoded before use, and an empty body becomes an error Response with a
        // false return.
        str = HttpUtility.HtmlDecode(str);
        if (string.IsNullOrEmpty(str)) {
          response = Response.CreateError("Null Response from Server");
          return false;
        }
        response = new Response(str);
        return true;
      }
      catch (WebException webEx) {
        Log.Warn("Filing.SendWebReq() - Web Exception: {0}, {1}", methodName, webEx);
        // Transport failures return an error Response whose message points the user at the network
        // connection.
        response = Response.CreateError("Check your WiFi and internet connection.  Web Exception: " + webEx.Message);
        return false;
      }
      catch (Exception ex) {
        Log.Error("Filing.SendWebReq() - failed: {0}, {1}", methodName, ex);
        response = Response.CreateError("Exception Occurred: " + ex.Message);
        return false;
      }
      finally {
        // The WebResponse is closed on every path, including failures.
        if (resp != null)
          resp.Close();
      }
    }

    private static WebResponse __SendWebReq(string methodName, string dataStr, int msecTimeout, CookieContainer cookies) {
      string url = lorriRo.Updating.UpdaterConstants.PlannerServiceUrl + methodName;
      var req = (HttpWebRequest)WebRequest.Create(url);
      if (cookies != null)
        req.CookieContainer = cookies;

      req.Timeout = msecTimeout;
      req.Method = "POST";
      req.ContentType = "application/json";
      // Every call posts one JSON object: the API key and version followed by the caller's
      // fragment, such as the lastSyncDate pair for GetFlights.
      string paramStr = "{" + "\"apiKey\":\"YOUR_API_KEY\", " + "\"apiVersion\":46000, " + dataStr + " }";
      req.ContentLength = paramStr.Length;

      using (var streamWriter = new StreamWriter(req.GetRequestStream())) {
        streamWriter.Write(paramStr);
        streamWriter.Flush();
        streamWriter.Close();
      }
      return req.GetResponse();
    }
#endregion
  }
}
