/*
 * Runs licensing, data download and install, streamed-file caching, flight plan filing, briefing
 * and DLAC decoding code against HTTP servers on the local loopback, started in a fresh temporary
 * folder for each test. The constructor points the static directory settings and server URLs at
 * that folder and the servers' port. Dispose puts the three directory settings back, stops the
 * servers and deletes the folder, so every test starts from empty data. Tests serve zips written
 * by _MakeZip from the data folder, build binary manifests field by field, or open raw sockets to
 * shape a response. The settings are static, so the class sits in one xUnit collection, whose
 * tests run one at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using lorriRo.Adsb;
using lorriRo.Licensing;
using lorriRo.Updating;
using Servers;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>
    /// Licence, data updates, filing and briefing, against the server stand-ins on 127.0.0.1
    /// (the program's server addresses are pointed there, as the WebUpdateConstants.txt setting
    /// does).
    /// </summary>
    [Collection("LicenceAndUpdate")]
    public class LicenceAndUpdateTests : IDisposable
    {
        /// <summary>
        /// Root of this test's temporary tree, ending in a slash because every path below is built
        /// by plain string concatenation.
        /// </summary>
        private readonly string _dir;
        /// <summary>
        /// Owns the local servers; their files are read from the "data" subfolder, so writing there
        /// is how a test publishes content.
        /// </summary>
        private readonly StandInServers _servers;
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// this test changed them, and Dispose restores them.
        /// </summary>
        private readonly string _oldUserDir = Constants.UserDir, _oldBaseDataDir = Constants.BaseDataDir, _oldTempDir = Constants.TempDir;

        public LicenceAndUpdateTests()
        {
            // The Guid in "N" form (32 hex digits, no dashes) gives each test instance its own
            // folder, so leftovers from one run cannot affect another.
            _dir = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(_dir + "data/wx");
            Directory.CreateDirectory(_dir + "user");
            Constants.UserDir = _dir + "user/";
            // The servers are created before the URLs below are set, because those URLs need the
            // port the servers chose.
            _servers = new StandInServers(_dir + "data");
            // Plain http, because the local servers do not speak TLS.
            UpdaterConstants.SECURE_PROTOCOL = "http://";
            UpdaterConstants.SITE_BASEURL = "127.0.0.1:" + _servers.Port;
            UpdaterConstants.FilingServiceUrl = _servers.FilingBaseUrl;
        }

        public void Dispose()
        {
            Constants.UserDir = _oldUserDir;
            Constants.BaseDataDir = _oldBaseDataDir;
            Constants.TempDir = _oldTempDir;
            _servers.Dispose();
            // A failure to delete is ignored, so a file still in use does not fail an otherwise
            // passing test.
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void WithoutALicenceFromTheServerTheProgramStaysUnlicensed()
        {
            // Initialize is called at the start of each licence test so that License.Instance
            // reflects this test's empty user folder.
            License.Initialize();
            License lic = License.Instance;

            // The server answered, so communications did not fail, but the login did not succeed;
            // the licence state below shows nothing was granted.
            LoginResult login = Server.UserLogin("pilot@example.com", UserAccount._MI("secret1"), "");
            Server.DeviceUpdate(lic.Device);

            Assert.False(login.WasLoginSuccessful);
            Assert.False(login.DidCommuincationsFail);
            Assert.Null(lic.Device.TrialSubscription);
            Assert.False(lic.IsValidForThisDevice);
            Assert.False(lic.IncludesIFR);
            Assert.False(lic.SupportsIFRProcedures);
            Assert.True(lic.NeedsToPurchase);
            // The server logs the request names it handled, which proves the login reached it
            // rather than failing locally.
            Assert.Contains("UserLogin", _servers.Licence.Requests);
        }

        [Fact]
        public void ATrialCoversTheDeviceUntilItEnds()
        {
            License.Initialize();
            License lic = License.Instance;
            DateTime now = LicenseDate.GetNow();

            // A window from five days ago to 25 days ahead contains now, so the trial is in force;
            // NeedsToPurchase stays true even while it runs.
            lic.Device.TrialSubscription = new Subscription(PlatformType.All, now.AddDays(-5), now.AddDays(25), lic.DeviceID);
            Assert.True(lic.IsValidForThisDevice);
            Assert.True(lic.IsTrialSubscription);
            Assert.True(lic.IncludesIFR);
            Assert.True(lic.NeedsToPurchase);

            // The same device with a window that ended ten days ago: validity and IFR both fall
            // back to false.
            lic.Device.TrialSubscription = new Subscription(PlatformType.All, now.AddDays(-40), now.AddDays(-10), lic.DeviceID);
            Assert.False(lic.IsValidForThisDevice);
            Assert.False(lic.IncludesIFR);
        }

        [Fact]
        public void ASubscriptionOfOtherDevicesDoesNotCoverThisOne()
        {
            License.Initialize();
            License lic = License.Instance;
            DateTime now = LicenseDate.GetNow();
            var user = new UserAccount { Email = "pilot@example.com" };
            // The paid subscription lists two device IDs, neither of which is this device, so it
            // grants nothing here.
            user.PaidSubscription = new Subscription(PlatformType.Android, now.AddDays(-5), now.AddDays(300), "droid.other;1", "droid.other;2");
            lic.User = user;

            Assert.False(lic.IsValidForThisDevice);
            Assert.True(lic.NeedsToPurchase);
            // Attaching this device with that subscription is refused.
            Assert.False(lic.AttachDeviceToAccount(null, user));
        }

        [Fact]
        public void BillingTakesNoPayment()
        {
            License.Initialize();
            License.Instance.User = new UserAccount { Email = "pilot@example.com" };
            // A one-year base option for the local platform; the purchase must neither return
            // purchase data nor leave a purchase in the store.
            var option = PurchaseOption.GetOption(LSbT.Base, SubscriptionDuration.OneYear, DeviceInfo.LocalPlatform);

            AppStore.PurchaseData bought = AppStore.ExecuteInAppPurchase(option, out _);

            Assert.Null(bought);
            Assert.Empty(AppStore.Instance.IabWrapper.GetPurchasesInStore());
        }

        /// <summary>
        /// Writes a zip with one entry holding the text into the served data folder, creating any
        /// subfolders in the name, and returns its full path.
        /// </summary>
        private string _MakeZip(string name, string entry, string text)
        {
            string path = _dir + "data/" + name;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The writer is disposed before the archive, so the entry's data is flushed before the
            // archive writes its central directory; the other order would leave a broken zip.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                writer.Write(text);
            return path;
        }

        [Fact]
        public void AnUpdateFromTheDataServerUnzipsIntoTheDataFolder()
        {
            // The entry keeps its WA/ folder, so after unzipping the file lands at target +
            // "WA/sua.bin".
            _MakeZip("charts/WA.zip", "WA/sua.bin", "state airspace");
            string temp = _dir + "temp/", target = _dir + "user/airspace/";

            // Fetches charts/WA.zip from the data server into the temp folder as WA.zip; the temp
            // folder does not exist yet.
            bool downloaded = Downloader.DownloadFile(_servers.DataBaseUrl, "charts/WA.zip", true, temp, "WA.zip", "charts/");
            bool unzipped = Updater.UnzipToFolder(temp + "WA.zip", target, null);

            Assert.True(downloaded);
            Assert.True(unzipped);
            Assert.Equal("state airspace", File.ReadAllText(target + "WA/sua.bin"));
        }

        [Fact]
        public void AStateComponentFromTheDataServerInstallsAndTheManifestSeesIt()
        {
            // Component folders are resolved under BaseDataDir, so it is moved inside this test's
            // tree.
            Constants.BaseDataDir = _dir + "user/data/";
            string zip = _MakeZip("rel/airspace/suaWA.zip", "sua.bin", "state airspace");
            // The zip's CRC is written into the manifest twice, for the component and for its
            // file, so both checks match the served file.
            uint crc = iCRC.GetFileCRC(zip).Value;
            var bytes = new MemoryStream();
            var w = new BinaryWriter(bytes);
            // The manifest is written in exactly the order Manifest.Load reads it: format version,
            // region, a version number, release and old paths, then groups; a field out of place
            // shifts every later read.
            w.Write(Manifest.CurrentFormatVersion); w.Write("US"); w.Write(0u); w.Write("rel/"); w.Write("old/");
            w.Write(0u);                                                    // meta version
            w.Write(1);                                                     // one group
            w.Write("Airspace"); w.Write(""); w.Write("airspace");
            // A State locality with a "zip" extension makes the group's type ZippedState, as
            // asserted below.
            w.Write((byte)Manifest.OptionMode.Optional); w.Write((byte)Manifest.LocalityMode.State); w.Write((ushort)LicenseRequirements._None);
            w.Write(1u); w.Write(0u); w.Write(0u);                          // version
            w.Write(true);
            w.Write("zip"); w.Write("sua"); w.Write(1);                     // main folder: extension, prefix, components
            w.Write((byte)ComponentReleaseState.CurrentReleaseMax);
            // The component is named by a String5 code rather than a string; with prefix "sua" and
            // extension "zip" its file becomes suaWA.zip.
            w.Write(new String5("WA").EncodedValue); w.Write(crc);          // name code, CRC
            w.Write((int)new FileInfo(zip).Length); w.Write(crc);           // its file: size, CRC
            w.Write(false);                                                 // no sub-folders
            bytes.Position = 0;

            // Load reads the manifest from the stream with the data server as its base URL.
            Manifest manifest = Manifest.Load(bytes, _servers.DataBaseUrl, DateTime.UtcNow);
            ComponentGroup group = manifest.ComponentGroups.Single();
            IComponentFolder folder = group.MainFolder;
            IComponent wa = folder.GetComponents().Single();
            ComponentFile file = folder.GetFiles(wa).Single();

            Assert.Equal(ComponentType.ZippedState, group.ComponentType);
            Assert.Equal("WA", wa.Name);
            Assert.Equal("suaWA.zip", file.FileName);
            Assert.True(folder.ProcessLocalFiles());                        // not installed yet

            string temp = _dir + "temp/";
            // Passing the manifest's size and CRC makes the download check the served file against
            // them.
            Assert.True(Downloader.DownloadFile(manifest.BaseURL, "rel/airspace/" + file.FileName, true, temp, file.FileName, "airspace/",
                expectedSize: file.Size, expectedCRC: file.CRC));
            // Each state component unzips into its own subfolder, named after the component, under
            // the group's folder.
            Assert.True(Updater.UnzipToFolder(temp + file.FileName, folder.FullPath + wa.Name + "/", null));
            // Both notifications are made after the files are in place, so the following
            // ProcessLocalFiles sees the component as installed.
            wa.OnDownLoadCompleted(folder);
            folder.OnComponentDownloaded(wa);

            Assert.False(folder.ProcessLocalFiles());                       // installed and current
            Assert.Equal(ComponentStatus.Current, wa.Status);
            Assert.Equal("state airspace", File.ReadAllText(folder.FullPath + "WA/sua.bin"));
        }

        [Fact]
        public void ADownloadThatDoesNotMatchItsCrcIsNotKept()
        {
            // The served zip is intact; only the expected CRC is wrong.
            string zip = _MakeZip("charts/OR.zip", "OR/sua.bin", "state airspace");
            string temp = _dir + "temp/";

            // The expected CRC is the real one plus one, so it cannot match; the download must
            // report failure and delete what it wrote.
            bool downloaded = Downloader.DownloadFile(_servers.DataBaseUrl, "charts/OR.zip", true, temp, "OR.zip", "charts/",
                expectedCRC: new iCRC(iCRC.GetFileCRC(zip).Value + 1));

            Assert.False(downloaded);
            Assert.False(File.Exists(temp + "OR.zip"));
        }

        // A streamed file whose download breaks off midway is not put in the cache, where it would be read as whole.
        [Fact]
        public void AStreamedFileCutOffMidwayIsNotCached()
        {
            // TestSetup.StartApp is called first because the download loop consults the app.
            TestSetup.StartApp();                   // the download looks at the app for a shutdown
            // Port 0 lets the system pick a free port, read back below from LocalEndpoint.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            var served = System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < 3; i++)         // each of the three tries gets half its body
                    using (var c = l.AcceptTcpClient())
                    {
                        // The request is read and discarded; the reply claims 40000 bytes but
                        // sends 20000 and then closes the connection.
                        c.GetStream().Read(new byte[4096]);
                        c.GetStream().Write(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 40000\r\n\r\n" + new string('x', 20000)));
                    }
            });
            string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)l.LocalEndpoint).Port + "/tile.png", path = _dir + "user/tile.png";

            bool downloaded = new StreamingManager._WebClient().DownloadFile(url, path, out _);
            // Waits at most five seconds for the serving task, so a client that retried fewer
            // times cannot hang the test.
            served.Wait(5000);
            l.Stop();

            Assert.False(downloaded);
            // The target file must not exist at all, not even as a partial file.
            Assert.False(File.Exists(path));
        }

        // Downloads of the same streamed file that start together (download threads, the cache check) fetch it once: the
        // others wait for it, and each finds the whole file when it returns.
        [Fact]
        public void AStreamedFileAskedForTogetherIsFetchedOnce()
        {
            TestSetup.StartApp();                   // the download looks at the app for a shutdown
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // A backlog of 100 lets eight simultaneous connects queue without being refused.
            l.Start(100);
            int requests = 0, bad = 0;
            System.Threading.Tasks.Task.Run(() =>
            {
                // When l.Stop runs, AcceptTcpClient throws, which ends this loop and its task.
                while (true)                        // until the listener stops
                {
                    var c = l.AcceptTcpClient();
                    // Counts connections, one per real fetch; the test expects exactly one per
                    // round.
                    System.Threading.Interlocked.Increment(ref requests);
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        using (c)                   // the body in two halves, 300 ms apart
                        {
                            c.GetStream().Read(new byte[4096]);
                            c.GetStream().Write(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 20000\r\n\r\n" + new string('x', 10000)));
                            // The pause keeps the first download in flight, so the other seven
                            // threads arrive while it is still incomplete.
                            System.Threading.Thread.Sleep(300);
                            c.GetStream().Write(System.Text.Encoding.ASCII.GetBytes(new string('x', 10000)));
                        }
                    });
                }
            });
            string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)l.LocalEndpoint).Port + "/tile.png";

            // Twenty rounds, each with a fresh file name, so no round finds the file already
            // cached from an earlier one.
            for (int round = 0; round < 20; round++)
            {
                string path = _dir + "user/tile" + round + ".png";
                // The barrier releases all eight threads together, which makes the downloads
                // overlap.
                var start = new System.Threading.Barrier(8);
                var threads = Enumerable.Range(0, 8).Select(n => new System.Threading.Thread(() =>
                {
                    start.SignalAndWait();
                    // A thread counts as bad if its download reports failure or if, on return, the
                    // file is missing or shorter than the full 20000 bytes.
                    if (!new StreamingManager._WebClient().DownloadFile(url, path, out _) || !(new FileInfo(path) is { Exists: true, Length: 20000 }))
                        System.Threading.Interlocked.Increment(ref bad);
                })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
            }
            l.Stop();

            Assert.Equal(0, bad);
            // 20 connections for 160 downloads: one fetch per round.
            Assert.Equal(20, requests);
        }

        // Past the 400 requests the streaming keeps, the lowest priorities are the ones dropped and let go; the most wanted go on.
        [Fact]
        public void PastItsLimitTheStreamingDropsAndLetsGoTheLowestPriorities()
        {
            var sm = _Streaming();
            // 410 requests, ten past the limit; priority runs from 410 for index 0 down to 1 for
            // index 409, so index 409 is the least wanted.
            var wanted = Enumerable.Range(0, 410).Select(i => new _Wanted { Path = "t" + i, Priority = 410 - i, IsLoading = true }).ToList();
            lock (StreamingManager.ListLock)                    // one batch, the oldest the most wanted
                wanted.ForEach(w => sm.SubmitRequest(w.Path, null, _dir + "user/", _ => { }, w));
            // Polls every 100 ms for up to 30 seconds until the manager clears IsLoading on the
            // least wanted request.
            for (int i = 0; i < 300 && wanted[409].IsLoading; i++)
                System.Threading.Thread.Sleep(100);
            // Both results are read at the same moment, before the cleanup on the next line
            // changes them.
            bool leastLetGo = !wanted[409].IsLoading, mostGoOn = wanted[0].IsLoading;
            wanted.ForEach(w => w.IsLoading = false);           // the rest are no longer wanted

            Assert.True(leastLetGo);
            Assert.True(mostGoOn);
        }

        // A streamed file that keeps failing is given up once its tries are used, not asked for again without end.
        [Fact]
        public void AStreamedFileThatKeepsFailingIsGivenUp()
        {
            var sm = _Streaming();
            // No data server answers here, so every try fails.
            var req = sm.SubmitRequest("vfrsec/gone/1030a", null, _dir + "user/", _ => { }, new _Wanted { Path = "vfrsec/gone/1030a", IsLoading = true });
            // Polls for up to 30 seconds until the request has had four tries and has left the
            // manager's list.
            for (int i = 0; i < 300 && (req.Tries < 4 || sm.AllRequests().Contains(req)); i++)
                System.Threading.Thread.Sleep(100);
            // One more second, to show that the request is not queued again after it has been
            // dropped.
            System.Threading.Thread.Sleep(1000);

            Assert.DoesNotContain(req, sm.AllRequests());
            Assert.Equal(4, req.Tries);
        }

        /// <summary>The streaming manager at work in this process as after a start whose chart descriptions are current
        /// (no data server is reached here, so every download fails).</summary>
        private static StreamingManager _Streaming()
        {
            TestSetup.StartApp();
            // These private flags are set by reflection; if either is renamed, GetField returns
            // null and SetValue throws, failing every test that uses this.
            foreach (string field in new[] { "_baseURLRefreshed", "_gtjRefreshed" })
                typeof(StreamingManager).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(StreamingManager.Instance, true);
            return StreamingManager.Instance;
        }

        /// <summary>
        /// A request's owner as the streaming manager sees it: the manager reads Priority and
        /// clears IsLoading when it lets a request go, while the test clears it to withdraw one.
        /// </summary>
        private class _Wanted : StreamingManager.IIsLoading
        {
            /// <summary>
            /// Contents mirrors Path.
            /// </summary>
            public string Contents => Path;
            public string Path { get; set; }
            public bool IsLoading { get; set; }
            public int Priority { get; set; }
        }

        // A component the data server does not have comes back as failed, so the update shows its
        // "Failed Updates" summary and does not take itself as done.
        [Fact]
        public void AComponentThatFailsToDownloadIsReturnedAsAFailure()
        {
            Constants.BaseDataDir = _dir + "user/data/";
            Constants.TempDir = _dir + "temp/";
            // ??= sets a platform only if none is set yet, so a platform from an earlier test is
            // kept.
            Platform.Instance ??= new lorriRo.Platforms.Platform_Droid();     // the retry yields to it
            // Size 99 and CRC 7 describe a file that nothing writes to the served folder, so its
            // download fails.
            var updater = _AirwaysUpdater(99, 7u);                          // its file is not on the server
            updater.Manifest.ProcessLocalFiles();                           // not installed yet

            // The arguments give no position and ask for optional groups, which yields a single
            // download set holding the one group.
            var failures = updater.DownloadAndDeployComponents(updater.Manifest.GetDownloadSets(Coordinate.Null, null, true).Single(), false);

            // Exactly one failure is returned, and it is the airways component.
            Assert.Equal("airways2.DB", ((IComponent)Assert.Single(failures)).Name);
        }

        // An installed file that cannot be deleted keeps its old data, so its component is not taken as updated.
        [Fact]
        public void AComponentWhoseFileCannotBeReplacedIsNotMarkedCurrent()
        {
            Constants.BaseDataDir = _dir + "user/data/";
            Constants.TempDir = _dir + "temp/";
            Platform.Instance ??= new lorriRo.Platforms.Platform_Droid();     // the retry yields to it
            Directory.CreateDirectory(_dir + "data/rel/data");
            Directory.CreateDirectory(_dir + "user/data/data");
            // Served and installed files hold different text, so their CRCs differ and the
            // component needs an update.
            string served = _dir + "data/rel/data/airways2.DB", installed = _dir + "user/data/data/airways2.DB";
            File.WriteAllText(served, "new airways");
            File.WriteAllText(installed, "old airways");
            // The manifest describes the served file, so the downloaded copy passes its size and
            // CRC checks and only the replace step can fail.
            var updater = _AirwaysUpdater((int)new FileInfo(served).Length, iCRC.GetFileCRC(served).Value);
            IComponent airways = updater.Manifest.ComponentGroups.Single().MainFolder.GetComponents().Single();
            updater.Manifest.ProcessLocalFiles();                           // installed, but not the served one
            // chattr +i sets the Linux immutable attribute, so the file can be neither deleted nor
            // rewritten; this needs the chattr tool and the right to set the attribute.
            System.Diagnostics.Process.Start("chattr", "+i " + installed).WaitForExit();     // the installed file cannot be deleted
            try
            {
                updater.DownloadAndDeployComponents(updater.Manifest.GetDownloadSets(Coordinate.Null, null, true).Single(), false);
            }
            finally
            {
                // The attribute is cleared in finally, so Dispose can delete the folder even if
                // the update throws.
                System.Diagnostics.Process.Start("chattr", "-i " + installed).WaitForExit();
            }

            Assert.Equal("old airways", File.ReadAllText(installed));
            // The old data is still there, so the status must be anything but Current.
            Assert.NotEqual(ComponentStatus.Current, airways.Status);
        }

        /// <summary>An updater whose manifest holds one optional group with one component, airways2.DB, of the given size and CRC.</summary>
        private Updater _AirwaysUpdater(int size, uint crc)
        {
            // The same layout as the state manifest above, except that the main folder takes any
            // extension with no prefix and the component is named by a string.
            var bytes = new MemoryStream();
            var w = new BinaryWriter(bytes);
            w.Write(Manifest.CurrentFormatVersion); w.Write("US"); w.Write(0u); w.Write("rel/"); w.Write("old/");
            w.Write(0u);                                                    // meta version
            w.Write(1);                                                     // one group
            w.Write("Navigation Data"); w.Write(""); w.Write("data");
            w.Write((byte)Manifest.OptionMode.Optional); w.Write((byte)Manifest.LocalityMode.Regional); w.Write((ushort)LicenseRequirements._None);
            w.Write(1u); w.Write(0u); w.Write(0u);                          // version
            w.Write(true);
            // With "*" and no prefix, the file name is written out in full below instead of being
            // built from the component's name.
            w.Write("*"); w.Write(""); w.Write(1);                          // main folder: any file, one component
            w.Write((byte)ComponentReleaseState.CurrentReleaseMax);
            w.Write("airways2.DB"); w.Write(crc);                           // name, CRC
            // A file count of 1, then the file's name, size and CRC.
            w.Write(1); w.Write("airways2.DB"); w.Write(size); w.Write(crc);   // its file: size, CRC
            w.Write(false);                                                 // no sub-folders
            bytes.Position = 0;
            // The updater's manifest is replaced with the one built here, read with the data
            // server as its base URL.
            return new Updater("test", null) { Manifest = Manifest.Load(bytes, _servers.DataBaseUrl, DateTime.UtcNow) };
        }

        [Fact]
        public void ACorruptZipIsRefusedAndLeavesNothing()
        {
            // 4000 repeated characters compress to a short run, so a flipped byte lands in data
            // that decompression will reject.
            string zip = _MakeZip("charts/ID.zip", "ID/sua.bin", new string('x', 4000));
            byte[] bytes = File.ReadAllBytes(zip);
            // XOR with 0xFF inverts all eight bits of that byte.
            bytes[40] ^= 0xFF;                      // inside the compressed data of the entry
            File.WriteAllBytes(zip, bytes);
            string target = _dir + "user/airspace/";

            // Unzipping must report failure rather than write out damaged data.
            Assert.False(Updater.UnzipToFolder(zip, target, null));
            Assert.False(File.Exists(target + "sua.bin"));
        }

        private static FlightPlan.FiledPlan _ReadPlan(string aircraftID)
        {
            // The plan is read from XML through FiledPlan's own serializer, so fields come in as a
            // saved plan would; the aircraft ID is inserted unescaped, so only plain IDs should be
            // passed.
            string xml = "<FiledPlan><AircraftID>" + aircraftID + "</AircraftID><AircraftType>C172</AircraftType>"
                + "<DeparturePoint>KSEA</DeparturePoint><Destination>KPDX</Destination><Route>SEA BTG</Route></FiledPlan>";
            return (FlightPlan.FiledPlan)FlightPlan.FiledPlan.Serializer.Deserialize(new StringReader(xml));
        }

        [Fact]
        public void AFiledPlanGoesThroughItsStatesWithTheFlightService()
        {
            FlightPlan.FiledPlan ffp = _ReadPlan("N123AB");

            // Each step returns true when the flight service accepts it; the plan's local state
            // moves with the calls.
            Assert.True(FlightPlan.Filing.FileFlightPlan(ffp));
            Assert.Equal(FlightPlan.FiledPlanState.Filed, ffp.State);
            // Right after filing, the plan matches what was sent, so no amendment is needed.
            Assert.False(ffp.HasPlanDataChanged());
            Assert.True(FlightPlan.Filing.ActivateFlightPlan(ffp));
            Assert.True(FlightPlan.Filing.CloseFlightPlan(ffp));

            // The server keeps each plan under the FlightID set on it by filing, with the actions
            // in the order they arrived and the data as key=value text.
            var kept = _servers.Filing.Plans[ffp.FlightID];
            Assert.Equal(FlightPlan.FiledPlanState.Archived_Closed, ffp.State);
            Assert.Equal(new[] { "File", "Activate", "Close" }, kept.History);
            Assert.Contains("AircraftID=N123AB", kept.Data);
        }

        [Fact]
        public void ChangedPlanDataNeedsAnAmendment()
        {
            FlightPlan.FiledPlan ffp = _ReadPlan("N123AB");
            Assert.True(FlightPlan.Filing.FileFlightPlan(ffp));

            // Changing any filed field after filing should mark the plan as differing from what
            // the service holds.
            ffp.Destination = "KBFI";

            Assert.True(ffp.HasPlanDataChanged());
        }

        [Fact]
        public void AirspeedTypedInMilesPerHourIsFiledInKnots()
        {
            TestSetup.StartApp();
            FlightPlan.FiledPlan ffp = _ReadPlan("N123AB");
            // The display mode, the UI instance and three app-wide references are saved here and
            // restored in finally, so other tests see the app unchanged.
            var mode = CurrentState.Settings.DistanceDisplayMode;
            var uiBefore = UI.Instance;
            var saved = (CurrentState.MainUIThread, MainActivity.Instance, CurrentState.AppForm);
            UI.Initialize();
            CurrentState.MainUIThread = System.Threading.Thread.CurrentThread;     // forms are made on the UI thread
            MainActivity.Instance ??= new _MainActivity();
            CurrentState.Settings.DistanceDisplayMode = Distance.DisplayModeEnum.Miles;
            try
            {
                // The form's constructor is not public, so it is invoked by reflection with the
                // plan as its second argument.
                var form = (Forms.FlightPlanFilingForm)typeof(Forms.FlightPlanFilingForm).GetConstructors(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)[0]
                    .Invoke(new object[] { null, ffp, null });
                // With distances in miles, the box is read as miles per hour.
                form.TxtAirspeed.Text = "115";      // mph, as the box shows its unit
                // Calls the airspeed change handler directly, as the form would after the box is
                // edited.
                typeof(Forms.FlightPlanFilingForm).GetMethod("_OnModifyAirspeed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(form, new object[] { form.TxtAirspeed, true });

                // 115 mph divided by about 1.15078 mph per knot is about 99.9 knots, which the
                // form stores as 100.
                Assert.Equal(100, ffp.AirspeedKnots);
                form.Close();
            }
            finally
            {
                CurrentState.Settings.DistanceDisplayMode = mode;
                (CurrentState.MainUIThread, MainActivity.Instance, CurrentState.AppForm) = saved;
                // UI.Instance is restored by reflection because UI.Initialize replaced it.
                typeof(UI).GetProperty(nameof(UI.Instance)).SetValue(null, uiBefore);
            }
        }

        [Fact]
        public void ABriefingComesBackInSectionsForTheRoute()
        {
            SampleData.Write(_dir + "data");   // its wx/metars.txt and wx/tafs.txt: KPAO, KSQL, KHWD
            FlightPlan.FiledPlan ffp = _ReadPlan("N123AB");
            ffp.DeparturePoint = "KPAO";
            ffp.Destination = "KHWD";
            // The plan's data string is sent with both requests, once for sections and once for a
            // PDF.
            string data = FlightPlan.Filing.GetFiledPlanDataString("test", ffp);

            var rsp = FlightPlan.Filing.SendWebReq("Briefing", ffp, data);
            // AsPDF asks for the same briefing as a PDF, returned Base64-encoded.
            var pdf = FlightPlan.Filing.SendWebReq("Briefing", ffp, data, new Dictionary<string, object> { { "AsPDF", true } });

            Assert.True(rsp.Accepted);
            var metars = rsp.Sections.Single(x => x.Caption == "METARs").Text;
            Assert.Contains("KPAO", metars);
            // KSQL is in the sample weather but must not appear in the METARs section for this
            // route.
            Assert.DoesNotContain("KSQL", metars);
            string text = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(pdf.Pdf));
            // PDF text strings are enclosed in parentheses, so finding "(TAF KPAO " shows the TAF
            // text is in the PDF uncompressed.
            Assert.Contains("(TAF KPAO ", text);
            Assert.Contains("(TAF KHWD ", text);
        }

        [Fact]
        public void BriefingImagesStopDownloadingAfterTwoFailuresInARow()
        {
            TestSetup.StartApp();
            string url = "http://127.0.0.1:" + _servers.Port + "/data/none";      // the server answers these with not found
            // Each line of the section is a label and an image URL; all three URLs get a not-found
            // answer.
            var section = new FlightPlan.Briefing.Section { Caption = "Charts", Text = "A " + url + "1.png\nB " + url + "2.png\nC " + url + "3.png" };
            // The static image switch is turned on for this test only and turned off in finally,
            // since it would otherwise carry over to other tests.
            var showImages = typeof(Forms.ViewXMLBriefingSectionForm).GetField("s_ShowImages", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // Starts empty, so if the form is never built the assertions fail instead of throwing
            // on null.
            var texts = new List<string>();
            showImages.SetValue(null, true);
            try
            {
                // The form must be built on the UI thread; its drawn controls' texts are copied
                // out before it is closed.
                TestSetup.OnUiThread(() =>
                {
                    var form = new Forms.ViewXMLBriefingSectionForm(null, section);
                    texts = form.MainScrollPanel.DrawnControls.Select(c => c.Text).ToList();
                    form.Close();
                });
            }
            finally
            {
                showImages.SetValue(null, false);
            }
            // B is the second failure in a row and is marked as failed.
            Assert.Contains(texts, t => t.StartsWith("B ") && t.Contains("(Image Download FAILED)"));
            // C comes after two failures and is not fetched at all.
            Assert.Contains(texts, t => t.StartsWith("C ") && t.Contains("(Image Not Downloaded)"));
        }

        [Fact]
        public void SigningInToThePlanningServiceGivesATokenOnlyForTheRightPassword()
        {
            Directory.CreateDirectory(_dir + "data/planner");
            // The planner reads users as name:password lines from this file.
            File.WriteAllText(_dir + "data/planner/users.txt", "pilot:secret1\n");
            UpdaterConstants.PlannerServiceUrl = "http://127.0.0.1:" + _servers.Port + "/planner/";

            // The right password yields a non-empty token; a wrong one yields null rather than an
            // empty string.
            Assert.False(string.IsNullOrEmpty(lorriRo.Application.solmeDexPlannerSync.WebSignIn("pilot", "secret1")));
            Assert.Null(lorriRo.Application.solmeDexPlannerSync.WebSignIn("pilot", "wrong"));
        }

        [Theory]
        [InlineData("N123AB", AircraftIDValidity.Valid)]
        [InlineData("N", AircraftIDValidity.TooShort)]
        [InlineData("N-123", AircraftIDValidity.WrongCharacters)]
        public void AircraftIDsAreCheckedBeforeFiling(string id, AircraftIDValidity expected)
        {
            // 7 is the length limit passed in; "N" is under the minimum length and the dash in
            // "N-123" is not an allowed character.
            FlightPlan.FiledPlan.Aircraft.EnsureValidIDPattern(id, 7, out _, out AircraftIDValidity validity);

            Assert.Equal(expected, validity);
        }

        /// <summary>Packs 6-bit DLAC codes four to three bytes, as the uplink carries them.</summary>
        private static byte[] PackDlac(params int[] codes)
        {
            // Four 6-bit codes fill three bytes, so the buffer rounds up to whole groups: 12 codes
            // give 9 bytes, 8 codes give 6, and 5 codes give 6.
            var bytes = new byte[(codes.Length + 3) / 4 * 3];
            for (int i = 0; i < codes.Length; i++)
            {
                // The code's first bit position; codes are packed high bit first with no gaps.
                int bit = i * 6;
                int value = codes[i] << 2;                 // the 6 bits at the top of a byte
                // Puts as much of the code as fits into the current byte; for i = 1, bit = 6, so
                // the top two of its six bits go into the low two bits of byte 0.
                bytes[bit / 8] |= (byte)(value >> (bit % 8));
                // A code starting at bit offset 3 or more inside a byte needs more than the bits
                // left, so the rest spills into the next byte; with i = 1 it shifts left by 2 into
                // byte 1, and the byte cast drops the bits already written.
                if (bit % 8 > 2)
                    bytes[bit / 8 + 1] |= (byte)(value << (8 - bit % 8));
            }
            return bytes;
        }

        [Fact]
        public void DlacTextDecodesUpToItsEnd()
        {
            // "TAF KSEA", then ETX (0) and codes after it that must not show.
            byte[] frame = PackDlac(20, 1, 6, 32, 11, 19, 5, 1, 0, 20, 20, 20);
            // The frame starts after six bytes that are left as zeros, so decoding must honour the
            // offset and length it is given.
            var withHeader = new byte[6 + frame.Length];
            frame.CopyTo(withHeader, 6);

            // 12 codes pack into 9 bytes, so decoding covers 9 bytes starting at offset 6.
            Assert.Equal("TAF KSEA", Dlac.Decode(withHeader, 6, withHeader.Length - 6));
        }

        [Fact]
        public void DlacTabIsFollowedByItsCountOfSpaces()
        {
            // "A", TAB (28) with a count of 3, "B", newline (30), "1" (49).
            byte[] frame = PackDlac(1, 28, 3, 2, 30, 49, 0, 0);

            // The tab's count is not printed itself; it expands to three spaces, and the trailing
            // 0 codes end the text.
            Assert.Equal("A   B\n1", Dlac.Decode(frame, 0, frame.Length));
        }

        [Fact]
        public void BriefingOptionsKeptWithThePlanKeepWhatWasSwitchedOff()
        {
            // A corridor, one enroute option switched off, and one product and one filter switched
            // on; all must survive an XML round trip.
            var options = new FlightPlan.BriefingOptions { Corridor = 25 };
            var navaids = FlightPlan.BriefingOptions.eEnrouteNav.GetAll().First();
            var metars = FlightPlan.BriefingOptions.eOptionalProducts.GetAll().First();
            options.EnrouteNav.SetFlag(navaids, false);
            options.OptionalProducts.SetFlag(metars, true);
            options.Filters.SetFlag(FlightPlan.BriefingOptions.eFilters.HISTORICAL_METARS, true);

            var serializer = new XmlSerializer(typeof(FlightPlan.BriefingOptions));
            var text = new StringWriter();
            serializer.Serialize(text, options);
            // The options are read back from the XML text alone, as they would be from a saved
            // plan.
            var read = (FlightPlan.BriefingOptions)serializer.Deserialize(new StringReader(text.ToString()));

            Assert.Equal(25, read.Corridor);
            Assert.False(read.EnrouteNav.HasFlag(navaids));
            // Names holds one entry fewer than the enroute option count, so every other enroute
            // option is still set after the round trip and only the switched-off one is missing.
            Assert.Equal(FlightPlan.BriefingOptions.eEnrouteNav.Count - 1, read.EnrouteNav.Names.Count);
            Assert.True(read.OptionalProducts.HasFlag(metars));
            Assert.True(read.Filters.HasFlag(FlightPlan.BriefingOptions.eFilters.HISTORICAL_METARS));
        }
    }
}
