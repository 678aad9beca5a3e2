/*
 * Tests flight plan sharing, sign-in to the planning web service and the position packet sent to a
 * HUD follower. Sign-in tests point UpdaterConstants.PlannerServiceUrl at an HttpListener on a
 * free loopback port that answers one request, then restore the URL. The HUD test receives the UDP
 * packet on a local socket and reads it field by field.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using lorriRo.Application;
using lorriRo.Updating;
using Xunit;

namespace lorriRo.Tests
{
    public class SharingTests
    {
        // A device whose shared plan was declined is ignored until the user clears the list
        // (More Options → "Stop Rejecting Shared Plans").
        [Fact]
        public void DeclinedDeviceIsRejectedUntilTheListIsCleared()
        {
            // Rejecting the same device twice keeps a single entry in the list.
            FlightPlan.RejectPlansFromDevice("DEV-A");
            FlightPlan.RejectPlansFromDevice("DEV-A");
            Assert.True(FlightPlan.IsRejectingSharedPlan("DEV-A"));
            Assert.False(FlightPlan.IsRejectingSharedPlan("DEV-B"));
            Assert.Single(FlightPlan.SharedPlanRejectionList);
            // Clearing the static list ends the rejection and leaves the list empty for other
            // tests.
            FlightPlan.SharedPlanRejectionList.Clear();
            Assert.False(FlightPlan.IsRejectingSharedPlan("DEV-A"));
        }

        static int FreeTcpPort()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the HttpListener.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // The flight-planning web service, on this machine: answers each POST with the given body
        // and keeps the request it was sent.
        static string ServeOnce(string responseBody, Func<string> call, out string request)
        {
            string prefix = "http://127.0.0.1:" + FreeTcpPort() + "/API/AppService.asmx/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            string saved = UpdaterConstants.PlannerServiceUrl;
            UpdaterConstants.PlannerServiceUrl = prefix;
            try
            {
                // A worker task answers the first request while call runs on this thread, and
                // returns the request path and body for the assertions.
                var served = Task.Run(() =>
                {
                    var ctx = listener.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    var bytes = Encoding.UTF8.GetBytes(responseBody);
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                    return ctx.Request.Url.AbsolutePath + " " + body;
                });
                string result = call();
                // Result waits for the served request, so the request text is complete when it is
                // returned.
                request = served.Result;
                return result;
            }
            finally
            {
                UpdaterConstants.PlannerServiceUrl = saved;
                listener.Stop();
            }
        }

        [Fact]
        public void SignInToThePlanningServiceGivesItsToken()
        {
            // The service wraps its answer as a JSON string in the d field, and the token is read
            // from data.authenticationToken inside it; the request must go to SignIn with the user
            // ID in its body.
            string token = ServeOnce("{\"d\":\"{\\\"status\\\":0,\\\"data\\\":{\\\"authenticationToken\\\":\\\"tok-42\\\"}}\"}",
                () => solmeDexPlannerSync.WebSignIn("pilot", "secret"), out string request);
            Assert.Equal("tok-42", token);
            Assert.StartsWith("/API/AppService.asmx/SignIn ", request);
            Assert.Contains("\"userID\":\"pilot\"", request);
        }

        [Fact]
        public void RefusedSignInGivesNoToken()
        {
            // A status of 1 with an error message and a body that is not JSON both give null.
            Assert.Null(ServeOnce("{\"d\":\"{\\\"status\\\":1,\\\"messages\\\":[{\\\"messageType\\\":3,\\\"message\\\":\\\"Bad password\\\"}]}\"}",
                () => solmeDexPlannerSync.WebSignIn("pilot", "wrong"), out _));
            Assert.Null(ServeOnce("not json", () => solmeDexPlannerSync.WebSignIn("pilot", "secret"), out _));
        }

        // The position a 3D HUD follower is driven with, sent on the local network.

        [Fact]
        public void HudFollowerGetsThePositionInOneFixedSizePacket()
        {
            // The follower socket is bound before the send so the datagram waits for ReceiveAsync;
            // its port becomes NetSync.PortNumber.
            using var follower = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            HudModeController.NetSync.PortNumber = ((IPEndPoint)follower.Client.LocalEndPoint).Port;
            var location = Coordinate.FromDegrees(32.5, -97.25);

            new HudModeController.RemoteControl().SendSyncUpdate(location, Altitude.FromFeet(4500), Speed.FromKnots(110),
                Angle.FromDegrees(90), 640, true);

            var receive = follower.ReceiveAsync();
            Assert.True(receive.Wait(5000), "no sync packet");
            byte[] packet = receive.Result.Buffer;
            // 19 bytes: the coordinate, then 4 for altitude, 2 each for speed, course and 640, and
            // 1 for the flag, so the coordinate takes 19 − 11 = 8.
            Assert.Equal(19, packet.Length);
            var r = new BinaryReader(new MemoryStream(packet));
            Assert.True(Coordinate.FromDeserialization(r).IsEqualTo(location));
            Assert.Equal(4500, r.ReadInt32());
            Assert.Equal(110, r.ReadInt16());
            // The course is sent as the angle's base units in 16 bits.
            Assert.Equal(Angle.FromDegrees(90)._BaseUnits, (short)r.ReadInt16());
            Assert.Equal(640, r.ReadInt16());
            Assert.True(r.ReadBoolean());
        }
    }
}
