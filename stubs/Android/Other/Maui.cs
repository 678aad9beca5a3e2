// Stand-in for the few Microsoft.Maui (Essentials) names the program calls. MainThread posts to the
// host's main thread. This device has no e-mail, browser, share or file-picker app: those requests
// are written to the host's log (Launcher.TryOpenAsync answers false); FilePicker returns the file
// named by AndroidHost.HostConfig.PickedFile, or null (the user cancelled) when none is set.
namespace Microsoft.Maui.ApplicationModel
{
	public static class MainThread
	{
		public static bool IsMainThread => AndroidHost.UiLooper.IsUiThread;

		public static void BeginInvokeOnMainThread(Action action)
		{
			if (AndroidHost.UiLooper.IsUiThread)
				action();
			else
				AndroidHost.UiLooper.Post(action);
		}
	}

	public static class AppInfo
	{
		/// <summary>
		/// This only logs, whereas MAUI opens the app's settings page.
		/// </summary>
		public static void ShowSettingsUI() => Console.Error.WriteLine("[host] AppInfo.ShowSettingsUI");
	}

	public enum BrowserLaunchMode { SystemPreferred = 0, External = 1 }

	public static class Browser
	{
		public static Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
		{
			Console.Error.WriteLine("[host] Browser.OpenAsync: " + uri);
			return Task.FromResult(false);
		}
	}

	public class OpenFileRequest
	{
		public OpenFileRequest(string title, Microsoft.Maui.Storage.ReadOnlyFile file)
		{
			Title = title;
			File = file;
		}

		public string Title { get; set; }
		public Microsoft.Maui.Storage.ReadOnlyFile File { get; set; }
	}

	public static class Launcher
	{
		public static Task<bool> OpenAsync(OpenFileRequest request)
		{
			// This always answers false and opens nothing, whereas MAUI starts an app that handles
			// the file.
			Console.Error.WriteLine("[host] Launcher.OpenAsync: " + request.File?.FullPath);
			return Task.FromResult(false);
		}

		/// <summary>No app on this device opens a URL.</summary>
		public static Task<bool> TryOpenAsync(string uri)
		{
			Console.Error.WriteLine("[host] Launcher.TryOpenAsync: " + uri);
			return Task.FromResult(false);
		}
	}
}

namespace Microsoft.Maui.ApplicationModel.Communication
{
	public class EmailAttachment : Microsoft.Maui.Storage.FileBase
	{
		public EmailAttachment(string fullPath) : base(fullPath) { }
	}

	public class EmailMessage
	{
		public string Subject { get; set; }
		public string Body { get; set; }
		public List<string> To { get; set; } = new List<string>();
		public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
	}

	public static class Email
	{
		public static Task ComposeAsync(EmailMessage message)
		{
			Console.Error.WriteLine("[host] Email.ComposeAsync: to " + string.Join(",", message.To) + ": " + message.Subject
				+ " (" + message.Attachments.Count + " attachments)");
			return Task.CompletedTask;
		}
	}
}

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
	public class ShareRequestBase
	{
		public string Title { get; set; }
	}

	public class ShareTextRequest : ShareRequestBase
	{
		public string Text { get; set; }
		public string Uri { get; set; }
	}

	public class ShareFile : Microsoft.Maui.Storage.FileBase
	{
		public ShareFile(string fullPath, string contentType) : base(fullPath) { ContentType = contentType; }
	}

	public class ShareFileRequest : ShareRequestBase
	{
		public ShareFileRequest(string title, ShareFile file)
		{
			Title = title;
			File = file;
		}

		public ShareFile File { get; set; }
	}

	public static class Share
	{
		public static Task RequestAsync(ShareTextRequest request)
		{
			Console.Error.WriteLine("[host] Share: " + request.Title + ": " + (request.Uri ?? request.Text));
			return Task.CompletedTask;
		}

		public static Task RequestAsync(ShareFileRequest request)
		{
			Console.Error.WriteLine("[host] Share: " + request.Title + ": " + request.File?.FullPath);
			return Task.CompletedTask;
		}
	}

	public static class Clipboard
	{
		public static Task<string> GetTextAsync()
		{
			var cm = (Android.Content.ClipboardManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ClipboardService);
			return Task.FromResult(cm.Text);
		}
	}
}

namespace Microsoft.Maui.Storage
{
	public class FileBase
	{
		public FileBase(string fullPath) { FullPath = fullPath; }

		public string FullPath { get; }
		public string FileName => Path.GetFileName(FullPath);
		/// <summary>
		/// ContentType stays null unless it is set, whereas MAUI works the type out from the file
		/// extension.
		/// </summary>
		public string ContentType { get; set; }

		public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
	}

	public class ReadOnlyFile : FileBase
	{
		public ReadOnlyFile(string fullPath) : base(fullPath) { }
	}

	public class FileResult : FileBase
	{
		public FileResult(string fullPath) : base(fullPath) { }
	}

	public class PickOptions
	{
		public string PickerTitle { get; set; }
	}

	public static class FilePicker
	{
		public static Task<FileResult> PickAsync(PickOptions options = null)
		{
			string path = AndroidHost.HostConfig.PickedFile;
			Console.Error.WriteLine("[host] FilePicker: " + options?.PickerTitle + " -> " + (path ?? "(cancelled)"));
			return Task.FromResult(path == null ? null : new FileResult(path));
		}
	}

	public static class FileSystem
	{
		public static string CacheDirectory => AndroidHost.HostConfig.CacheDir;
		public static string AppDataDirectory => AndroidHost.HostConfig.FilesDir;
	}
}

// Imported by the program but nothing of them is used. A namespace reaches the program only
// through a type in it, so each holds one internal (unseen) marker.
namespace Microsoft.Maui.Graphics { internal static class NamespaceMarker { } }
namespace Microsoft.Maui.Graphics.Platform { internal static class NamespaceMarker { } }
namespace Microsoft.Maui.Platform { internal static class NamespaceMarker { } }
