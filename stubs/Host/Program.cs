// The start: a console that does Android's part and no more. It creates lorriRo._MainActivity, runs
// its lifecycle on the main thread (AndroidHost.HostApp), lets the program's own startup and master
// timer loop run, and then follows the steps given on its command line, in order:
//
//   --size WxH          screen size in pixels (before the start; default 1280x800)
//   --data DIR          the device's storage: the app's files and external folders (default out/device)
//   --servers DIR       the folder the server stand-ins serve (default out/servers)
//   --view URI          start with a VIEW intent (a flight-plan file, or a deep link)
//   --pick FILE         the file the system file picker returns
//   --wait MS           let the program run
//   --tap X,Y           tap at a screen point
//   --drag X,Y,X2,Y2    drag a finger
//   --hold X,Y,MS       hold a finger still (a long press)
//   --hold2 X1,Y1,X2,Y2,MS   hold two fingers (they tremble by a pixel)
//   --pinch X1,Y1,X2,Y2,X1b,Y1b,X2b,Y2b   two fingers move apart or together
//   --gps LAT,LON,ALTFT,TRACK,KT   the tablet's GPS has this fix, given each second until the next --gps
//   --key Back|Menu     press a key
//   --shot FILE.png     write what the screen shows
//   --pause / --resume  send the app to the background and back
//
// It ends after the last step (the activity is stopped first). Example:
//   dotnet run --project stubs/Host -- --wait 8000 --shot out/1.png --key Menu --wait 1000 --shot out/2.png
using System.Globalization;
using AndroidHost;

static class Program
{
	static int Main(string[] args)
	{
		CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
		var steps = new List<(string, string)>();
		for (int i = 0; i < args.Length; i++)
		{
			string name = args[i];
			bool takesValue = name != "--pause" && name != "--resume";
			if (!name.StartsWith("--") || (takesValue && i + 1 >= args.Length))
				return _Usage("bad argument: " + name);
			steps.Add((name, takesValue ? args[++i] : null));
		}

		HostConfig.DataRoot = Path.GetFullPath(Path.Combine("out", "device"));
		string serverData = Path.GetFullPath(Path.Combine("out", "servers"));
		Android.Content.Intent intent = null;
		foreach (var (name, value) in steps)
		{
			switch (name)
			{
				case "--size":
					var wh = value.Split('x');
					HostConfig.ScreenWidth = int.Parse(wh[0]);
					HostConfig.ScreenHeight = int.Parse(wh[1]);
					break;
				case "--data": HostConfig.DataRoot = Path.GetFullPath(value); break;
				case "--servers": serverData = Path.GetFullPath(value); break;
				case "--pick": HostConfig.PickedFile = Path.GetFullPath(value); break;
				case "--gps": Gps.Present = true; break;
				case "--view":
					string uri = File.Exists(value) ? "file://" + Path.GetFullPath(value) : value;
					intent = new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(uri));
					break;
			}
		}
		Directory.CreateDirectory(HostConfig.DataRoot);

		// The servers the program talks to (stubs/Servers) on 127.0.0.1, and the setting that
		// points the program's server addresses at them: WebUpdateConstants.txt in the working
		// folder, written before the program first reads it (UpdaterConstants builds its addresses
		// from it when the class is first used).
		Directory.CreateDirectory(serverData);
		using var servers = new Servers.StandInServers(serverData);
		File.WriteAllText("WebUpdateConstants.txt", servers.GetWebUpdateConstants());
		Console.Error.WriteLine($"[host] servers on 127.0.0.1:{servers.Port}, serving {serverData}");
		Console.Error.WriteLine($"[host] screen {HostConfig.ScreenWidth}x{HostConfig.ScreenHeight}, storage {HostConfig.DataRoot}");

		// The activity the manifest names as the launcher.
		var activityType = System.Reflection.Assembly.Load("lorriRo").GetType("lorriRo._MainActivity");
		if (activityType == null)
		{
			Console.Error.WriteLine("[host] lorriRo._MainActivity is not in the build yet (see lorriRo/NotBuilt.props)");
			return 3;
		}
		HostApp.Start(activityType, intent);
		// The receivers' commands go to the device stand-in (stubs/Devices) on this machine; the METAR
		// feed and the radar images come from the server stand-in.
		_Settings(s =>
		{
			s.StratuxAddress = "127.0.0.1"; s.SkyGuardTWXAddress = "127.0.0.1";
			s.MetarFeedUrl = "http://127.0.0.1:" + servers.Port + "/metars"; s.RadarImagesUrl = servers.DataBaseUrl + "wx/wxdata/Radar/";
		});

		foreach (var (name, value) in steps)
		{
			float[] n = value?.Split(',').Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();
			switch (name)
			{
				case "--wait":
					Thread.Sleep(int.Parse(value));
					break;
				case "--tap":
					HostApp.Tap(n[0], n[1]);
					break;
				case "--drag":
					HostApp.Drag(n[0], n[1], n[2], n[3]);
					break;
				case "--hold":
					HostApp.Hold(n[0], n[1], (int)n[2]);
					break;
				case "--hold2":
					HostApp.TwoFingers(n[0], n[1], n[2], n[3], n[0], n[1], n[2], n[3], (int)n[4]);
					break;
				case "--pinch":
					HostApp.TwoFingers(n[0], n[1], n[2], n[3], n[4], n[5], n[6], n[7], 400);
					break;
				case "--gps":
					Gps.Fix(n[0], n[1], n[2], n[3], n[4]);
					break;
				case "--key":
					Screen.Key(Enum.Parse<Android.Views.Keycode>(value, true));
					break;
				case "--shot":
					Screen.SavePng(value);
					Console.Error.WriteLine("[host] wrote " + value);
					break;
				case "--pause":
					HostApp.Pause();
					break;
				case "--resume":
					HostApp.Resume();
					break;
			}
		}

		// The activity is stopped; a form still waiting for an answer (a modal message box holds
		// the main thread) is given 5 s, then the process ends, as Android ends an app's process.
		if (!Task.Run(HostApp.Stop).Wait(5000))
			Console.Error.WriteLine("[host] the main thread is busy; ending the process");
		HostApp.EndRenderThreads();
		Environment.Exit(0);
		return 0;
	}

	/// <summary>Changes the user settings once the program has loaded them.</summary>
	static void _Settings(Action<lorriRo.Application.Settings> change)
	{
		new Thread(() =>
		{
			while (lorriRo.CurrentState.Settings == null)
				Thread.Sleep(20);
			change(lorriRo.CurrentState.Settings);
		}) { IsBackground = true }.Start();
	}

	static int _Usage(string message)
	{
		Console.Error.WriteLine(message);
		Console.Error.WriteLine("usage: lorriRo.Host [--size WxH] [--data DIR] [--servers DIR] [--view URI] [--pick FILE] [--wait MS | --tap X,Y | --drag X,Y,X2,Y2 | --hold X,Y,MS | --hold2 X1,Y1,X2,Y2,MS | --pinch X1,Y1,X2,Y2,X1b,Y1b,X2b,Y2b | --gps LAT,LON,ALTFT,TRACK,KT | --key Back|Menu | --shot FILE.png | --pause | --resume]...");
		return 2;
	}
}
