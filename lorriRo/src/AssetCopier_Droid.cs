/*
 * Copies the app's bundled Android assets into an "Assets/" folder under the app directory so
 * other code can open them as ordinary files. The copy runs only when the version read from the
 * bundled version file differs from the current software version. CopyAssetsIfNeeded creates one
 * instance whose asset manager, 64 KB buffer and failure counter are shared by every recursive
 * CopyAssets call. After the tree copy it copies one PDF into the documents path and calls
 * Constants.ResetSoftwareVersion. Any failed copy or any exception makes it return false.
 */
using System;
using System.IO;
using Android.Content.Res;
using Android.OS;
using Android.Widget;
using static lorriRo.Utilities;
using Android.Content;
using Log = lorriRo.Log;
using Environment = System.Environment;

namespace lorriRo
{
	class AssetCopier_Droid
	{
		/// <summary>
		/// Destination root; each asset path relative to the asset root is appended, so
		/// "Documents/a.pdf" lands at AppDir + "Assets/Documents/a.pdf".
		/// </summary>
		static string s_BaseDestPath = Constants.AppDir + "Assets/";

		AssetManager _assets;
		/// <summary>
		/// One buffer reused for every file, so copies happen one at a time and memory use stays
		/// fixed.
		/// </summary>
		byte[] _bytes;
		/// <summary>
		/// Counts entries whose copy threw; read by CopyAssetsIfNeeded after the walk.
		/// </summary>
		int _failedAssetCopies;

        // Copy the Android assets to the local device storage, so they can be read as ordinary files.
        public static bool CopyAssetsIfNeeded()
        {
			try
			{
                string CurrentiFlyVersion = Constants.InitializeSoftwareVersion();

                StreamReader srd = new StreamReader(MainActivity.Instance.Assets.Open("softwareversion.droid.txt"));
                string theVersionFromAssets;
                string szLongVersionString;
                theVersionFromAssets = Constants.ReadSoftwareVersionNumber("Asset:softwareversion.droid.txt", srd, out szLongVersionString);
                srd.Close();
                srd.Dispose();

                Log.Info("++++++++++++++++++++++++++++++ Current Software Version: {0} +++++++++++++++++++", theVersionFromAssets);

                // When the versions match, nothing is copied and the method returns true.
                if (CurrentiFlyVersion != theVersionFromAssets)
				{
					Log.Info("Copying Assets - new version, or first time install: {0}", s_BaseDestPath);

					// List all files/dirs to copy recursively (from the root of the Mono Asset folder).

					string[] files = {
                                "softwareversion.droid.txt",
								"IGRF13.COF",
								"AircraftInfo.txt",
								"User",
								"DefaultSettings",
								"Resources",
								"Documents",
                                "Geoids"
					};

					// Make sure the destination directories exist.
					Paths.EnsureDirectoryExists(Constants.AppDir);
					Paths.EnsureDirectoryExists(s_BaseDestPath);

					// Copy all the files from each sub-directory.
					AssetCopier_Droid assetCopier = new AssetCopier_Droid();
					assetCopier.CopyAssets("", files);
					// The counter is read before Dispose, which clears the asset manager and
					// buffer but not the counter.
					int failedCopies = assetCopier._failedAssetCopies;
					assetCopier.Dispose();
                    // Runs after the tree copy; its source lies under Constants.AssetsDir and is
                    // copied only if it exists there.
                    _KludgeCopyPDF();

					// The version reset happens even when some copies failed, before the failure
					// check below.
					Constants.ResetSoftwareVersion();

					if (failedCopies > 0)
					{
						Log.Error("CopyAssetsIfNeeded() - {0} asset(s) failed to copy", failedCopies);
						return false;
					}

				}
				return true;

			}
			catch(Exception err)
			{
				Log.Error("CopyAssetsIfNeeded() - failed with exception: {0}", err);
				return false;
			}
		}

        /// <summary>
        /// Copies one named PDF into the documents path, overwriting any earlier copy; errors are
        /// logged and not rethrown, so they never affect the result of CopyAssetsIfNeeded.
        /// </summary>
        static private void _KludgeCopyPDF()
        {
			var pdfDir = Application.DiskMountManager.DocsPath;
			var pdfName = Constants.AssetsDir + "Documents/Version 9 Big Changes.pdf";
            try
            {
                Paths.EnsureDirectoryExists(pdfDir);
                if (File.Exists(pdfName))
                    File.Copy(pdfName, pdfDir + "Version 9 Big Changes.pdf", true);
            }
            catch (Exception err)
            {
                Log.Error("_KludgeCopyPDF() - failed: {0}, {1}, {2}", pdfDir, pdfName, err);
            }
        }

        public AssetCopier_Droid()
		{
			_assets = MainActivity.Instance.Assets;
			_bytes = new byte[65536];
		}

		public void Dispose()
		{
			_assets = null;
			_bytes = null;
		}

        // Recursive method to copy all directories and files from the iFly Assets folder.
        public void CopyAssets(string path, string[] files)
		{
			string baseDir = s_BaseDestPath + path;

			// delete all bin files.
			if(path.Contains("Images"))
            {
				try
				{
					if (Directory.Exists(baseDir))
					{
						string[] f = Directory.GetFiles(baseDir, "*.bin");
						if(f.Length > 0)
                        {
							foreach (string s in f)
                            {
								File.Delete(s);
                            }
                        }
					}
				}
				catch
                {
                }
			}


			Paths.EnsureDirectoryExists(baseDir);

			int bufferSize = _bytes.Length;

			BinaryReader reader = null;
			BinaryWriter writer = null;

			foreach (string file in files)
			{
				try
				{
					string assetName = path + file;

					// A name without a dot is tried as a directory; if the asset manager lists no
					// children, it falls through and is copied as a file. A directory whose name
					// contains a dot is opened as a file instead.
					if (file.IndexOf('.') < 0)
					{
						// Non file entries (i.e directories) don't have a '.' char.
						string[] subFiles = _assets.List(assetName);
						if (subFiles.Length > 0)
						{
							string subPath = path + file + "/";
							CopyAssets(subPath, subFiles);
							continue;
						}
					}

					string destFileName = baseDir + file;

					// Existing files under "/User/" are kept so user edits survive an update; any
					// other existing file is deleted and rewritten.
					if (File.Exists(destFileName))
                    {
						// existing user files are kept.
						if(destFileName.Contains("/User/"))
							continue;
						else
							File.Delete(destFileName);
					}

					reader = new BinaryReader(_assets.Open(assetName));
					writer = new BinaryWriter(new System.IO.FileStream(destFileName, FileMode.Create));

					int nBytesCopied = 0;
					// Copies in buffer-sized chunks until Read returns 0 at end of stream.
					while ((nBytesCopied = reader.Read(_bytes, 0, bufferSize)) > 0)
						writer.Write(_bytes, 0, nBytesCopied);
				}
				catch (Exception)
				{
					// A failure counts once and the loop moves on to the next entry.
					_failedAssetCopies++;
				}
				finally
				{
					// Cleanup readers.
					if (reader != null)
						reader.Close();

					if (writer != null)
						writer.Close();

				}
			}
		}
	}
}
