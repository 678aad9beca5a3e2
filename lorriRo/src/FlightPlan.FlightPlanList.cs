using System;
using System.IO;
using lorriRo.Application;

namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// The saved flight plans on the device.
		/// </summary>
		public static class FlightPlanList
		{
			/// <summary>
			/// Plans used to be saved in the user folder itself; they now live in their own folder
			/// (AppLogic.FlightPlanDir). Moves every saved plan left in the old folder into the new
			/// one, except the active plan, which stays in the user folder, and except plans whose
			/// name is already taken in the new folder.
			/// </summary>
			public static void MigrateFromOldFormat2()
			{
				string oldDir = AppLogic.OldFlightPlanDir;
				string newDir = AppLogic.FlightPlanDir;
				if (string.IsNullOrEmpty(oldDir) || string.IsNullOrEmpty(newDir) || !Directory.Exists(oldDir))
					return;
				if (Path.GetFullPath(oldDir).TrimEnd('/', '\\') == Path.GetFullPath(newDir).TrimEnd('/', '\\'))
					return;

				string activeName = Path.GetFileName(ActiveSavePath);
				foreach (string path in Directory.GetFiles(oldDir, "*" + FileExtension))
				{
					string fileName = Path.GetFileName(path);
					if (string.Equals(fileName, activeName, StringComparison.OrdinalIgnoreCase))
						continue;
					string target = Path.Combine(newDir, fileName);
					if (File.Exists(target))
						continue;
					try
					{
						File.Move(path, target);
					}
					catch (Exception ex)
					{
						Log.Warn("FlightPlanList.MigrateFromOldFormat2() - failed to move {0}: {1}", path, ex.Message);
					}
				}
			}
		}
	}
}
