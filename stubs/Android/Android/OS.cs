// Stand-in for Android.OS of Mono.Android: only the members the program calls. Build answers from
// AndroidHost.HostConfig; StatFs reads the disk that holds the path.
namespace Android.OS
{
	public enum BuildVersionCodes
	{
		Kitkat = 19,
		Lollipop = 21,
		M = 23,
		N = 24,
		O = 26,
		P = 28,
		Q = 29,
		R = 30,
		S = 31,
		Tiramisu = 33,
		UpsideDownCake = 34,
	}

	public static class Build
	{
		public static string Brand => AndroidHost.HostConfig.Brand;
		public static string Device => AndroidHost.HostConfig.Device;
		public static string Display => AndroidHost.HostConfig.Display;
		public static string Manufacturer => AndroidHost.HostConfig.Manufacturer;
		public static string Product => AndroidHost.HostConfig.Product;
		public static string Model => AndroidHost.HostConfig.Model;
		public static string Serial => AndroidHost.HostConfig.Serial;

		public static class VERSION
		{
			public static string Release => AndroidHost.HostConfig.Release;
			public static BuildVersionCodes SdkInt => (BuildVersionCodes)AndroidHost.HostConfig.SdkInt;
		}
	}

	public interface IParcelable { }

	public sealed class Bundle : Java.Lang.Object
	{
	}

	public static class Process
	{
		public static int MyPid() => System.Environment.ProcessId;

		/// <summary>Ends this app's process (the only one the app may end).</summary>
		public static void KillProcess(int pid)
		{
			if (pid != System.Environment.ProcessId)
				return;
			Console.Error.WriteLine("[host] Process.KillProcess: the app ended itself");
			Console.Error.Flush();
			Android.Opengl.GLSurfaceView.EndRenderThreads(3000);
			System.Environment.Exit(137);
		}
	}

	public static class StrictMode
	{
		public static VmPolicy CurrentVmPolicy { get; private set; }

		public static void SetVmPolicy(VmPolicy policy) => CurrentVmPolicy = policy;

		public sealed class VmPolicy : Java.Lang.Object
		{
			VmPolicy() { }

			public sealed class Builder : Java.Lang.Object
			{
				public VmPolicy Build() => new VmPolicy();
			}
		}
	}

	public static class Environment
	{
		/// <summary>The app's external folder is on the built-in disk, not a removable card.</summary>
		public static bool IsExternalStorageRemovable => false;
	}

	/// <summary>Size figures of the file system that holds a path.</summary>
	public class StatFs : Java.Lang.Object
	{
		const long Block = 4096;
		readonly DriveInfo _drive;

		public StatFs(string path)
		{
			string full = System.IO.Path.GetFullPath(path);
			_drive = DriveInfo.GetDrives().Where(d => full.StartsWith(d.Name, StringComparison.Ordinal)).OrderByDescending(d => d.Name.Length).First();
		}

		public int BlockSize => (int)Block;
		public long BlockSizeLong => Block;
		public int BlockCount => (int)Math.Min(int.MaxValue, _drive.TotalSize / Block);
		public int AvailableBlocks => (int)Math.Min(int.MaxValue, _drive.AvailableFreeSpace / Block);
	}
}
