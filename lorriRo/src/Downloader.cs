using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;

using static lorriRo.Utilities;
using lorriRo.Application;
using lorriRo.Updating;



namespace lorriRo
{
	internal class Downloader
	{
		public class HttpWorkingThread
		{
			/// set by user
			Downloader _downloader;
			/// <summary>
			/// Each worker serves one request; _serverUrl and _requestString are joined with no
			/// separator.
			/// </summary>
			string _serverUrl;
			string _requestMethod;
			string _requestString;
			object _userDefined;
			Int32 _timeoutMsec;

			public HttpWorkingThread(Downloader downloader, string serverUrl, string requestMethod, string requestString, object userDefined, Int32 timeout)
			{
				_downloader = downloader;
				_serverUrl = serverUrl;
				_requestMethod = requestMethod;
				_requestString = requestString;
				_userDefined = userDefined;
				_timeoutMsec = timeout;
			}

			bool _cancelThread;
			/// <summary>
			/// Returns true only on the first cancel. Once cancelled, the response from
			/// ExecuteRequest is no longer delivered because its finally block checks the same
			/// flag.
			/// </summary>
			public bool Cancel(bool ignoreResult)
			{
				bool cancelled = false;

				if (!_cancelThread)
				{
					_cancelThread = true;
					cancelled = true;

					if (!ignoreResult)
					{
						if (_downloader != null)
							_downloader.OnDownloadResponse(null, _userDefined, "User cancelled.");
					}
				}
				return cancelled;
			}

			public void ExecuteRequest()
			{
				HttpWebRequest request = null;
				byte[] result = null;
				object failedReason = null;

				try
				{
					string url = _serverUrl + _requestString;

					request = (HttpWebRequest)WebRequest.Create(url);

					request.Method = _requestMethod;
					request.Timeout = _timeoutMsec;

					HttpWebResponse response = (HttpWebResponse)request.GetResponse();

					/// A server can return "found" (with empty body and content-length = -1)
					/// which means the request has to be sent to another url mentioned in location.
					/// manually added the required processing

					if (response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.RedirectKeepVerb || response.StatusCode == HttpStatusCode.RedirectMethod)
					{
						if (response.Headers["Location"] == null)
						{
							/// wait for the server to load the content at the Location (this technique is needed for Windows Phone, but does not happen for WPF)..
							Int32 start = System.Environment.TickCount;
							// Loops for up to 10 s on a response that is already received, so
							// StatusCode cannot change inside the loop; a redirect without
							// Location then falls through to the HTTP error below.
							while (System.Environment.TickCount - start < 10000 && response.StatusCode != HttpStatusCode.OK)
							{
								Thread.Sleep(100);
							}
						}
					}

					if (response.StatusCode == HttpStatusCode.OK)
					{
						Int32 length = (Int32) response.ContentLength;
						bool lengthUnknown = length < 0;
						
						// An unknown length (-1) starts with a 20000-byte buffer, which is
						// enlarged whenever it becomes full.
						if (length < 0)
							length = 20000;		// assume content length is at least 20k

						BinaryReader reader = new BinaryReader(response.GetResponseStream());
						result = new byte[length];

						Int32 read;
						Int32 readTotal = 0;

						while ((read = reader.Read(result, readTotal, length - readTotal)) > 0)
						{
							readTotal += read;
							if (lengthUnknown && readTotal == length)
							{
								length *= 2;
								Array.Resize(ref result, length);
							}
						}

						// Trims the buffer to the bytes actually read, for example 1234 of 20000.
						if (readTotal < result.Length)
						{
							byte[] r = new byte[readTotal];
							Array.Copy(result, 0, r, 0, readTotal);
							result = r;
						}

						reader.Close();
						response.Close();
						response = null;
					}
					else
					{
						/// see comment above
						if (response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.RedirectKeepVerb || response.StatusCode == HttpStatusCode.RedirectMethod)
						{
							string redirectUrl = response.Headers["Location"];
							HttpStatusCode status = response.StatusCode;
							response.Close();
							response = null;

							if (redirectUrl != null)
							{
								// A redirect is not followed here; the Location URL is passed on
								// as the failure reason together with a null result.
								failedReason = redirectUrl;
							}
							else
								throw new Exception("HTTP=" + status);
						}
						else
						{
							HttpStatusCode status = response.StatusCode;
							response.Close();
							response = null;
							throw new Exception("HTTP=" + status);
						}
					}

					return;
				}
				catch (Exception ex)
				{
					// Retry starts a new worker thread for the same file; this worker then still
					// reports its own null result in the finally block.
					if (!_downloader.Retry())
					{
						failedReason = ex;
						_downloader.StopRetry();
						
						lock (s_WorkingThreads)
							s_WorkingThreads.Remove(this);
					}
				}
				finally
				{
					if (! _cancelThread)
					{
						// Marks the request finished so that a later Cancel, or a second run,
						// cannot deliver a response again.
						_cancelThread = true;		/// dont allow execute 2x - this happens with cred dlg!

						if (_downloader != null)
						{
							_downloader.OnDownloadResponse(result, _userDefined, failedReason);
						}
					}
					
					lock (s_WorkingThreads)
						s_WorkingThreads.Remove(this);
				}
			}
		}



		static List<ResponseRecord> s_DownloadRecords;

		class ResponseRecord
		{
			public string Parameter;
			public int StartIndex = -1;
			public int Size;

			public ResponseRecord(string param)
			{
				Parameter = param;
			}
		}

		public static string ServerUrl;

		static List<HttpWorkingThread> s_WorkingThreads = new List<HttpWorkingThread>();

		static Downloader()
		{
			ServerUrl = UpdaterConstants.SECURE_PROTOCOL + UpdaterConstants.SITE_BASEURL + "/desktopmodules/ap.navupdates";

			s_DownloadRecords = new List<ResponseRecord>();
		}


		public static void DownloadFile(string relativeUrl, string filepath)
		{
			Downloader dl = new Downloader(relativeUrl, filepath);

			dl.RequestDownload(relativeUrl, null);
		}
		
		string _filepath;
		string _relativeURL;
		private Downloader(string relativeUrl, string filepath)
		{
			_relativeURL = relativeUrl;
			_filepath = filepath;
		}

		public Thread Resend()
		{
			return RequestDownload(_relativeURL, null, 45000);
		}

		int _tryCount;
		/// <summary>
		/// Allows three resends; on the fourth failure it returns false and resets the counter, so
		/// the next download starts again from zero.
		/// </summary>
		public bool Retry()
		{
			_tryCount++;

			if (_tryCount > 3)
			{
				_tryCount = 0;
				return false;
			}

			Resend();
			return true;
		}

		public void StopRetry()
		{}

		/// <summary>
		/// user of this class must call this.  get the ref to the thread and look at it if upper level code wants to know status of this request..
		/// </summary>
		public Thread RequestDownload(string requestString, object paramUserDefined)
		{
			return RequestDownload(requestString, paramUserDefined, 45000);
		}

		public Thread RequestDownload(string requestString, object paramUserDefined, Int32 timeout)
		{
			// Kept so that Resend repeats the most recent request.
			_relativeURL = requestString;

			try
			{
				HttpWorkingThread wrkrThread = new HttpWorkingThread(this, ServerUrl, "GET", requestString, paramUserDefined, timeout);
				lock (s_WorkingThreads)
					s_WorkingThreads.Add(wrkrThread);
				Thread t = ThreadHandler.CreateThread("DownloadRequest", wrkrThread.ExecuteRequest);
				t.Start();
				return t;
			}
			catch (Exception ex)
			{
				Log.Error("Downloader.RequestDownload() - failed with exception: {0}, {1}", requestString, ex);
			}
			return null;
		}

		void _SaveFile(byte[] response)
		{
			string path = "";
			try
			{
				path = System.IO.Path.Combine(lorriRo.Constants.BaseUserFolder, _filepath);

				Streams.WriteAllBytes(path, response);

				// Shows a message box from the worker thread, because OnDownloadResponse runs
				// there.
				iMessageBox.Show(null, "Downloaded File '" + response.Length + "' bytes to file '" + path + "'.", "Download Complete", iMessageBox.Buttons.OK);
			}
			catch (Exception ex)
			{
				Log.Error("Downloader.SaveFile() - failed with exception: {0}, {1}", path, ex);
			}
		}

		/// <summary>
		/// This is actually called on the downloader worker thread, not the thread that called it.
		/// </summary>
		void OnDownloadResponse(byte[] response, object paramUserDefined, object failedReason)
		{
			// Failures and cancels arrive with a null response and are ignored here; only a
			// successful response resets the retry counter and saves the file.
			if (response != null)
			{
				_tryCount = 0;
				_SaveFile(response);
			}
		}



		/// <summary>
		/// Cancels only the most recently started request that is still in the list.
		/// </summary>
		public static bool CancelLastDownload(bool ingoreResult)
		{
			HttpWorkingThread last = null;
			lock (s_WorkingThreads)
			{
				int count = s_WorkingThreads.Count;
				if (count > 0)
					last = s_WorkingThreads[count-1];
			}
			if (last != null)
				return last.Cancel(ingoreResult);
			return false;
		}


		/// <summary>
		/// Percent-encodes each listed character one by one; all other characters, including
		/// letters, digits and non-ASCII, are copied unchanged. For example "a b/c" becomes
		/// "a%20b%2Fc".
		/// </summary>
		public static string EncodeParameter(string parameter)
		{
			char[] asciiChars = parameter.ToCharArray();
			StringBuilder builder = new StringBuilder();

			for (int i = 0; i < asciiChars.Length; i++)
				switch (asciiChars[i])
				{
					case ' ':
						builder.Append("%20");
						break;
					case '!':
						builder.Append("%21");
						break;
					case '\"':
						builder.Append("%22");
						break;
					case '#':
						builder.Append("%23");
						break;
					case '$':
						builder.Append("%24");
						break;
					case '%':
						builder.Append("%25");
						break;
					case '&':
						builder.Append("%26");
						break;
					case '=':
						builder.Append("%3D");
						break;
					case '\'':
						builder.Append("%27");
						break;
					case '(':
						builder.Append("%28");
						break;
					case ')':
						builder.Append("%29");
						break;
					case '*':
						builder.Append("%2A");
						break;
					case '+':
						builder.Append("%2B");
						break;
					case ',':
						builder.Append("%2C");
						break;
					case '-':
						builder.Append("%2D");
						break;
					case '.':
						builder.Append("%2E");
						break;
					case '/':
						builder.Append("%2F");
						break;
					case ':':
						builder.Append("%3A");
						break;
					case ';':
						builder.Append("%3B");
						break;
					case '<':
						builder.Append("%3C");
						break;
					case '>':
						builder.Append("%3E");
						break;
					case '?':
						builder.Append("%3F");
						break;
					case '@':
						builder.Append("%40");
						break;
					case '[':
						builder.Append("%5B");
						break;
					case '\\':
						builder.Append("%5C");
						break;
					case ']':
						builder.Append("%5D");
						break;
					case '^':
						builder.Append("%5E");
						break;
					case '`':
						builder.Append("%60");
						break;
					case '{':
						builder.Append("%7B");
						break;
					case '|':
						builder.Append("%7C");
						break;
					case '}':
						builder.Append("%7D");
						break;
					case '~':
						builder.Append("%7E");
						break;
					case '\n':
						builder.Append("%0A");
						break;
					case '\r':
						builder.Append("%0D");
						break;
					default:
						builder.Append(asciiChars[i]);
						break;
				}

			return builder.ToString();
		}

		#region Direct downloads
		/// <summary>
		/// Set to stop the downloads in progress; each one ends (failed) at its next block.
		/// </summary>
		public static bool IsCancelRequested { get; set; }

		/// <summary>
		/// Downloads a file into memory. On a failure, status is the HTTP status the server
		/// answered with, or the WebExceptionStatus when none came; with suppressNotifications
		/// the failure is thrown on to the caller (a WebException when the server or network
		/// failed), otherwise it is logged and null is returned.
		/// useWebClient is kept for the callers: every download goes through HttpWebRequest.
		/// </summary>
		public static Stream DownloadFileStream(string url, out int status, bool suppressNotifications, bool useWebClient, int timeOutMilliseconds = 45000)
		{
			status = 0;
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = "GET";
				request.Timeout = timeOutMilliseconds;
				using (var response = (HttpWebResponse)request.GetResponse())
				using (Stream input = response.GetResponseStream())
				{
					status = (int)response.StatusCode;
					var memory = new MemoryStream();
					_CopyUnlessCancelled(input, memory);
					memory.Position = 0;
					return memory;
				}
			}
			catch (WebException ex)
			{
				var httpResponse = ex.Response as HttpWebResponse;
				status = httpResponse != null ? (int)httpResponse.StatusCode : (int)ex.Status;
				if (suppressNotifications)
					throw;
				Log.Warn("Downloader.DownloadFileStream() - failed: {0}, {1}", url, ex.Message);
				return null;
			}
			catch (Exception ex)
			{
				if (suppressNotifications)
					throw;
				Log.Error("Downloader.DownloadFileStream() - failed: {0}, {1}", url, ex);
				return null;
			}
		}

		public static void DownloadFileStreamIntoMemory(string url, out Stream stream)
		{
			int status;
			stream = DownloadFileStream(url, out status, false, true);
		}

		/// <summary>The text of a web page, or null when it cannot be read.</summary>
		public static string DownloadFileText(string url)
		{
			int status;
			Stream stream = DownloadFileStream(url, out status, false, true, 10000);
			if (stream == null)
				return null;
			using (var reader = new StreamReader(stream))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// Downloads Manifest.ConstructGetFileURL(baseURL, relativePath, useGetAspx) into
		/// targetFolder + fileName. With useCachedHashing, an installed file (sourcePath) that
		/// already has expectedCRC is copied instead. The file is written under a temporary name
		/// and kept only when it came complete (expectedSize, or the length the server gave) and,
		/// when expectedCRC is valid, with that CRC. onBytesReceived gets the bytes of each block
		/// as they come; a false return stops the download. localSubPath and rezPath only name the
		/// file in the log. True when the file is there.
		/// </summary>
		public static bool DownloadFile(string baseURL, string relativePath, bool useGetAspx, string targetFolder, string fileName, string localSubPath,
			string rezPath = null, string sourcePath = null, Func<long, bool> onBytesReceived = null, int? expectedSize = null,
			iCRC expectedCRC = default(iCRC), bool useCachedHashing = false)
		{
			string url = Manifest.ConstructGetFileURL(baseURL, relativePath, useGetAspx);
			string targetPath = targetFolder + fileName;
			try
			{
				if (useCachedHashing && expectedCRC.IsValid && !string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath)
					&& iCRC.GetFileCRC(sourcePath) == expectedCRC)
				{
					Paths.EnsureDirectoryExists(targetFolder);
					if (sourcePath != targetPath)
						File.Copy(sourcePath, targetPath, true);
					return true;
				}
				if (!_DownloadToFile(url, targetPath, onBytesReceived, expectedSize, expectedCRC))
					return false;
				return true;
			}
			catch (Exception ex)
			{
				Log.Warn("Downloader.DownloadFile() - failed: {0}, {1}{2}, {3}", url, localSubPath, fileName, ex.Message);
				if (rezPath != null)
					Log.Warn("Downloader.DownloadFile() - resolution folder: {0}", rezPath);
				return false;
			}
		}

		/// <summary>Downloads url into filePath (kept only when complete).</summary>
		public static bool DownloadFile(string url, string filePath, Func<long, bool> onBytesReceived)
		{
			try
			{
				return _DownloadToFile(url, filePath, onBytesReceived, null, iCRC.Null);
			}
			catch (Exception ex)
			{
				Log.Warn("Downloader.DownloadFile() - failed: {0}, {1}", url, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Writes the answer to url into path through a temporary file, moved into place only when
		/// the download came complete and with the expected CRC. False when cancelled (by
		/// IsCancelRequested or onBytesReceived); throws when it fails.
		/// </summary>
		private static bool _DownloadToFile(string url, string path, Func<long, bool> onBytesReceived, int? expectedSize, iCRC expectedCRC)
		{
			string tempPath = path + ".part";
			Paths.EnsureDirectoryExists(Path.GetDirectoryName(Path.GetFullPath(path)));
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = "GET";
				request.Timeout = 45000;
				using (var response = (HttpWebResponse)request.GetResponse())
				using (Stream input = response.GetResponseStream())
				using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
				{
					long expected = expectedSize ?? response.ContentLength;
					byte[] buffer = new byte[64 * 1024];
					long total = 0;
					int count;
					while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
					{
						output.Write(buffer, 0, count);
						total += count;
						if (IsCancelRequested || (onBytesReceived != null && !onBytesReceived(count)))
						{
							Log.Warn("Downloader - download cancelled: {0}", url);
							return false;
						}
					}
					if (expected >= 0 && total != expected)
						throw new IOException("Incomplete download: " + total + " of " + expected + " bytes");
				}
				if (expectedCRC.IsValid && iCRC.GetFileCRC(tempPath) != expectedCRC)
					throw new IOException("CRC mismatch");

				if (File.Exists(path))
					File.Delete(path);
				File.Move(tempPath, path);
				return true;
			}
			finally
			{
				if (File.Exists(tempPath))
					Paths.TryDeleteFile(tempPath);
			}
		}

		private static void _CopyUnlessCancelled(Stream input, Stream output)
		{
			byte[] buffer = new byte[64 * 1024];
			int count;
			while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				if (IsCancelRequested)
					throw new OperationCanceledException("Download cancelled.");
				output.Write(buffer, 0, count);
			}
		}
		#endregion
	}
}
