/*
 * Enumerates download outcomes, separating a same-size-file failure from a skipped download.
 */
namespace lorriRo.Updating
{
	public enum DownloadResult { Success, Failed, FailedSameSizeFile, Skipped }
}
