/*
 * Installs the sample navigation data the way a device does, from servers started on the sample
 * folder, then opens the installed airport and navaid files and searches them. The test changes
 * the statics Constants.BaseDataDir, Airport.DataFile and Airport.DataFilePath and puts them back
 * in finally.
 */
using System;
using System.IO;
using System.Linq;
using lorriRo.Data;
using lorriRo.Updating;
using Servers;
using Xunit;

namespace lorriRo.Tests
{
    /// <summary>
    /// The sample data folder the start serves (stubs/Servers SampleData): its mandatory navigation
    /// data installs through the program's manifest and download path, and its airports are found.
    /// </summary>
    [Collection("LicenceAndUpdate")]
    public class SampleDataTests
    {
        [Fact]
        public void TheSampleDataInstallsFromTheServerAndItsAirportsAreFound()
        {
            // The trailing slash lets the server and device folders be built by plain
            // concatenation.
            string dir = Directory.CreateTempSubdirectory("sample").FullName + "/";
            string oldBaseDataDir = Constants.BaseDataDir, oldAirportsPath = Airport.DataFilePath;
            var oldAirports = Airport.DataFile;
            SampleData.Write(dir + "server");
            using var servers = new StandInServers(dir + "server");
            try
            {
                Constants.BaseDataDir = dir + "device/";

                // Where the release is (Main/latest.txt), then its manifest, as the program finds them.
                Assert.True(Manifest.ReadServerTextFile(servers.DataBaseUrl + "Main/latest.txt", out string[] latest));
                string baseUrl = "http://" + latest[1].Trim() + "/";
                Assert.Equal(servers.DataBaseUrl, baseUrl);
                var stream = Downloader.DownloadFileStream(baseUrl + latest[0] + "_manifest/ifrManifest.bin", out _, true, true);
                Manifest manifest = Manifest.Load(stream, baseUrl, DateTime.UtcNow);

                // Exactly one component group is mandatory; its main folder holds the components
                // to install.
                ComponentGroup group = manifest.ComponentGroups.Single(g => g.OptionMode == Manifest.OptionMode.Mandatory);
                IComponentFolder folder = group.MainFolder;
                // ProcessLocalFiles returns true while files still need downloading and false once
                // the folder is current.
                Assert.True(folder.ProcessLocalFiles());                            // nothing installed yet
                foreach (IComponent component in folder.GetComponents())
                {
                    foreach (ComponentFile file in folder.GetFiles(component))
                    {
                        var paths = group.GetPaths(folder);
                        // Each file is fetched with its manifest size and CRC, so a wrong or
                        // truncated download fails the assertion.
                        Assert.True(Downloader.DownloadFile(manifest.BaseURL, paths.ReleasePath + file.FileName, manifest.UseGetAspx, folder.FullPath,
                            file.FileName, paths.LocalPath, expectedSize: file.Size, expectedCRC: file.CRC));
                    }
                    // Completion is reported per component, then for the folder as a whole, in
                    // that order.
                    component.OnDownLoadCompleted(folder);
                    folder.OnComponentDownloaded(component);
                }
                folder.OnDownloadCompleted();
                Assert.False(folder.ProcessLocalFiles());                           // installed and current

                // The airports database as the program opens it, and its search.
                Airport.DataFile = null;
                // DataFile is cleared first so that Initialize opens the newly installed file at
                // this path.
                Airport.DataFilePath = folder.FullPath + "Airports4H.DB";
                Airport.Initialize(true);
                var found = NavDB.Find.AirportsByText("PALO ALTO", true);
                Airport.Details pao = Assert.Single(found).Airport.MoreInfo;
                Assert.Equal("PAO", pao.AirportCode);
                // PAO's first runway has ends 13 and 31.
                Assert.Equal(new[] { "13", "31" }, new[] { pao.Runways[0].BaseEnd.ID, pao.Runways[0].ReciprocalEnd.ID });
                Assert.Contains(pao.Communications, c => c.Frequencies.Contains("118.600"));
                // The non-full-text search for KHWD finds HWD through its ICAO code.
                Assert.Equal("HWD", Assert.Single(NavDB.Find.AirportsByText("KHWD", false)).ObjectCode);   // through its ICAO code

                var navaids = new DataFile<NavDB.NavaidInfo.Header, NavDB.NavaidInfo>(folder.FullPath + "Navaids2.DB",
                    new NavDB.NavaidInfo.Header.Serializer(), null, NavDB.NavaidInfo.DataFileFormatVersion);
                Assert.Equal("113.90", navaids.GetItem("OSI").Frequency);
            }
            finally
            {
                Airport.DataFile = oldAirports;
                Airport.DataFilePath = oldAirportsPath;
                Constants.BaseDataDir = oldBaseDataDir;
            }
        }
    }
}
