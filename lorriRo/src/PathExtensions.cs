/*
 * Exposes the Utilities.Paths helpers and Utilities.TryParse as extension methods on string. Each
 * one passes its arguments through unchanged and returns the helper's result, so null, empty or
 * failing input behaves exactly as it does in the helper.
 */
namespace lorriRo
{
	/// <summary>
	/// The path helpers of Utilities.Paths and Utilities.TryParse, callable on the path or text
	/// itself (filepath.GetFileNameFromPath()).
	/// </summary>
	public static class PathExtensions
	{
		public static string PathCombine(this string item1, string item2)
		{
			return Utilities.Paths.PathCombine(item1, item2);
		}

		public static string GetFileNameFromPath(this string filepath)
		{
			return Utilities.Paths.GetFileNameFromPath(filepath);
		}

		public static string GetBaseFileNameFromPath(this string filepath)
		{
			return Utilities.Paths.GetBaseFileNameFromPath(filepath);
		}

		public static string GetDirectoryForFilePath(this string filePath)
		{
			return Utilities.Paths.GetDirectoryForFilePath(filePath);
		}

		public static string FixPath(this string path)
		{
			return Utilities.Paths.FixPath(path);
		}

		public static bool FileExists(this string path)
		{
			return Utilities.Paths.FileExists(path);
		}

		public static bool TryDeleteFile(this string filePath)
		{
			return Utilities.Paths.TryDeleteFile(filePath);
		}

		/// <summary>
		/// result is passed by ref straight to Utilities.TryParse, so the value it holds after a
		/// failed parse is whatever that method leaves in it.
		/// </summary>
		public static bool TryParse(this string value, ref double result)
		{
			return Utilities.TryParse(value, ref result);
		}
	}
}
