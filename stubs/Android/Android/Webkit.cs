// Stand-in for Android.Webkit of Mono.Android: only the members the program calls. There is no
// browser engine here: a page (LoadData text, or a file:/http: URL) is shown as its plain text,
// tags removed, wrapped to the view's width, black on white. ContentHeight is the height of that text.
using System.Text.RegularExpressions;
using Android.Content;
using Android.Graphics;
using SkiaSharp;

namespace Android.Webkit
{
	/// <summary>
	/// The WebView here never reads these settings, whereas in Android they govern file access,
	/// text encoding and JavaScript.
	/// </summary>
	public class WebSettings : Java.Lang.Object
	{
		public bool AllowFileAccess { get; set; }
		public string DefaultTextEncodingName { get; set; }
		public bool JavaScriptEnabled { get; set; }
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual void OnPageFinished(WebView view, string url) { }
	}

	public class WebView : Android.Views.View
	{
		const float FontSize = 16f, LineHeight = 20f, Margin = 8f;
		WebViewClient _client;
		string _text = "";
		List<string> _lines = new List<string>();
		int _linesWidth = -1;

		public WebView(Context context) : base(context) { }

		public WebSettings Settings { get; } = new WebSettings();
		public int ScrollY { get; set; }

		/// <summary>
		/// Empty here, whereas in Android it makes WebViews draw the whole page and not only the
		/// visible part.
		/// </summary>
		public static void EnableSlowWholeDocumentDraw() { }

		public WebViewClient WebViewClient => _client;

		public void SetWebViewClient(WebViewClient client) => _client = client;

		/// <summary>Height of the page in CSS pixels; 0 until a page is loaded.</summary>
		public int ContentHeight
		{
			get
			{
				if (_text.Length == 0)
					return 0;
				_Wrap();
				return (int)(_lines.Count * LineHeight + 2 * Margin);
			}
		}

		/// <summary>
		/// The encoding argument is ignored, so "base64" data is not decoded here, unlike Android,
		/// which decodes it.
		/// </summary>
		public void LoadData(string data, string mimeType, string encoding)
		{
			_Load(data ?? "", "data:" + mimeType);
		}

		public void LoadUrl(string url)
		{
			Task.Run(() =>
			{
				string html;
				try
				{
					var uri = new System.Uri(url);
					html = uri.IsFile ? File.ReadAllText(uri.LocalPath)
						: new HttpClient().GetStringAsync(uri).GetAwaiter().GetResult();
				}
				catch (System.Exception ex)
				{
					html = "Webpage not available: " + url + " (" + ex.Message + ")";
				}
				AndroidHost.UiLooper.Post(() => _Load(html, url));
			});
		}

		void _Load(string html, string url)
		{
			AndroidHost.UiLooper.Post(() =>
			{
				string t = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
				t = Regex.Replace(t, @"<(br|/p|/div|/h\d|/li|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
				t = Regex.Replace(t, "<[^>]*>", "");
				_text = System.Net.WebUtility.HtmlDecode(t).Trim();
				_linesWidth = -1;
				Invalidate();
				_client?.OnPageFinished(this, url);
			});
		}

		void _Wrap()
		{
			int width = Math.Max(1, Width);
			if (_linesWidth == width)
				return;
			_linesWidth = width;
			_lines = new List<string>();
			using (var font = new SKFont { Size = FontSize })
			{
				foreach (var para in _text.Split('\n'))
				{
					string line = "";
					foreach (var word in Regex.Split(para.Trim(), @"\s+"))
					{
						string next = line.Length == 0 ? word : line + " " + word;
						if (line.Length > 0 && font.MeasureText(next) > width - 2 * Margin)
						{
							_lines.Add(line);
							line = word;
						}
						else
							line = next;
					}
					_lines.Add(line);
				}
			}
		}

		protected override void OnDraw(Canvas canvas)
		{
			var c = canvas.SK;
			c.Clear(SKColors.White);
			_Wrap();
			using (var font = new SKFont { Size = FontSize })
			using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
			{
				float y = Margin + FontSize + ScrollY;
				foreach (var line in _lines)
				{
					c.DrawText(line, Margin, y, font, paint);
					y += LineHeight;
				}
			}
		}
	}
}
