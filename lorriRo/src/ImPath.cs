/*
 * Builds an image path under Constants.ImagesDir, appending .png when missing; on an exception it
 * logs a warning and returns the name unchanged.
 */
using System;

namespace lorriRo
{
	public static class ImPath
	{
		public static string FindIcon
		{
			get { return UI("Find.png"); }
		}

		public static string UI(string name)
		{
			try
			{
				if(!name.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase))
					name += ".png";
				return Constants.ImagesDir + name;
			}
			catch(Exception ex)
			{
				Log.Warn("ImPath.UI() - exception: {0}, {1}", name, ex.Message);
				return name;
			}
		}
	}
}
