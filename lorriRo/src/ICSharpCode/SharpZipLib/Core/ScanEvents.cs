using System;

namespace ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// Delegate invoked to report progress.
	/// </summary>
	public delegate void ProgressHandler(object sender, ProgressEventArgs e);
	
	/// <summary>
	/// Delegate invoked before starting to process a file.
	/// </summary>
	public delegate void ProcessFileHandler (object sender, ScanEventArgs e);
	
	/// <summary>
	/// Delegate invoked when a file has been processed.
	/// </summary>
	public delegate void CompletedFileHandler(object sender, ScanEventArgs e);
		
	/// <summary>
	/// Delegate invoked when a directory failure is detected.
	/// </summary>
	public delegate void DirectoryFailureHandler(object sender, ScanFailureEventArgs e);

	/// <summary>
	/// Delegate invoked when a file failure is detected.
	/// </summary>
	public delegate void FileFailureHandler(object sender, ScanFailureEventArgs e);
}
