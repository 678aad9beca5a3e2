using System;
using System.Drawing;
using lorriRo.Application;
using lorriRo.SerialDevices;

namespace lorriRo.Adsb
{
	/// <summary>
	/// The link to Avidyne panel navigators (Wifi.Brand.Avidyne5xx): the navigator sends its
	/// GDL 90 stream (traffic, weather, position) as UDP to port 5679 on the tablet, which the
	/// ADS-B controller reads like any other receiver. This class tells the rest of the program
	/// whether that link is the one selected, offers its options in the flight-plan and device
	/// menus, and explains how to set it up.
	/// </summary>
	public static class AvidyneController
	{
		/// <summary>The UDP port the navigator sends to.</summary>
		public const int UdpPort = 5679;

		public static bool IsAvidyne(Settings.Wifi.Brand brand)
		{
			return brand == Settings.Wifi.Brand.Avidyne5xx;
		}

		public static bool IsAvidyneSelected => IsAvidyne(CurrentState.Settings.SelectedWifiDevice);

		/// <summary>The flight-plan form shows its Avidyne button only while the navigator is the selected device.</summary>
		public static bool ShouldShowAvidyneSelected => IsAvidyneSelected;

		/// <summary>The UDP port the navigator's stream arrives on.</summary>
		public class SerialPort : UDPSerialPort
		{
			public SerialPort() : base(UdpPort)
			{
			}
		}

		/// <summary>Checks whether the navigator is sending.</summary>
		public static class Detection
		{
			private static SerialPort s_Port;

			/// <summary>What arrived on the navigator's port since the last call, or null when nothing did.</summary>
			public static byte[] ListenOnce()
			{
				if (s_Port == null)
					s_Port = new SerialPort();
				var bytes = s_Port.ReadExistingBytes();
				return (bytes != null && bytes.Length > 0) ? bytes : null;
			}
		}

		/// <summary>The Avidyne entries of the program's menus.</summary>
		public static class MenuOptions
		{
			/// <summary>Adds "Avidyne Options" to menu while the navigator is the selected device.</summary>
			public static void AddAvidyneOption(PopupMenu menu, IForm owner)
			{
				if (!IsAvidyneSelected)
					return;
				menu.AddItem("Avidyne Options", null, (Coordinate coord, Point point, object tag) => ShowAvidyneOptions(point, owner));
			}

			public static void ShowAvidyneOptions(Point clickPoint, IForm owner)
			{
				var menu = new PopupMenu("Avidyne", Coordinate.Null, clickPoint, CurrentState.AppForm);
				string status = (AdsbDevice.ActiveInstance != null && AdsbController.Instance.ConnectionStatus != AdsbController.ConnectionStatusENUM.NotConnected)
					? "Connected" : "Not Connected";
				menu.AddItem("Status: " + status, null, (Coordinate coord, Point point, object tag) => { });
				menu.AddItem("Help...", null, (Coordinate coord, Point point, object tag) => ShowHelp(owner));
				menu.Show();
			}

			public static void ShowHelp(IForm owner)
			{
				iMessageBox.ShowModal(owner,
					"Connect this device to the WiFi network of your Avidyne navigator, and turn on its "
					+ "GDL 90 output over WiFi (UDP port " + UdpPort + ").\n\n"
					+ "Traffic, weather and GPS position from the navigator then show up here as from any "
					+ "ADS-B receiver.",
					"Avidyne Setup");
			}
		}
	}
}
