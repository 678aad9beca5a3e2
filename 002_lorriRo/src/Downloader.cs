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
						
						// An unknown length (-1) falls back to a 20000-byte buffer, and reading
						// stops when the buffer is full, so a body longer than that is cut off.
						if (length < 0)
							length = 20000;		// assume content length is at least 20k

						BinaryReader reader = new BinaryReader(response.GetResponseStream());
						result = new byte[length];

						Int32 read;
						Int32 readTotal = 0;

						while ((read = reader.Read(result, readTotal, length - readTotal)) > 0)
						{
							readTotal += read;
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
			int count = s_WorkingThreads.Count;
			if (count > 0)
				return s_WorkingThreads[count-1].Cancel(ingoreResult);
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
	}
}
