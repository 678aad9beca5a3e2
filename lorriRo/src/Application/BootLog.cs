/*
 * Records a numbered boot-up timeline to a text file, each line giving elapsed milliseconds,
 * available RAM in KB, managed heap bytes and a description, and echoes each description to the
 * main log. The constructor creates the file fresh, writes a date header and a column row, and
 * leaves the writer open. After Close, each Add reopens the file in append mode and closes it
 * again, so later entries still land in the same file.
 */
using System;
using System.IO;

namespace lorriRo.Application
{
  public class BootLog
  {
    private int _counter = 0;
    public virtual int Counter { get { return _counter; } }

    /// <summary>
    /// Set by the public constructor to the most recently created instance.
    /// </summary>
    public static BootLog Instance;
    private string LogFilename;
    private StreamWriter _streamWriter = null;

    /// <summary>
    /// If opening the file fails, the exception is swallowed and _streamWriter stays null, so the
    /// next Add tries again in append mode.
    /// </summary>
    public BootLog(string filename)
    {
      Instance = this;
      try
      {
        LogFilename = filename;
        _CreateStreamWriter(false);

        _streamWriter.WriteLine(Time.Now.ToString("dddd, MMMM dd, yyyy", CurrentState.DateTimeFormatter) + ", " + Time.Now.ToLongTimeString());
        _streamWriter.WriteLine("#,mills,globalRamAvail, gcBytesUsed, Description");
      }
      catch (Exception )
      {
      }
    }
    /// <summary>
    /// Lets a subclass exist without opening a file or replacing Instance.
    /// </summary>
    protected BootLog() { }
    /// <summary>
    /// A name without "/" gets Constants.UserDir prefixed, and the field is overwritten so later
    /// reopens use the same full path; an existing writer is kept as is.
    /// </summary>
    void _CreateStreamWriter(bool append)
    {
      if (!LogFilename.Contains("/"))  // presume it's rooted, else if contains a path then use it as specified
        LogFilename = Constants.UserDir + LogFilename;

      if (_streamWriter == null)
        _streamWriter = new StreamWriter(LogFilename, append);
    }

    public virtual void Add(string content)
    {
      Log.Info("[BOOT-UP] " + content);

      var reopenLogfile_AfterWriting = false;

      try
      {
#pragma warning disable CA2020 // Prevent from behaviour change
        GC.Collect(); // try to release a little memory so the boot-up log is more informative
#pragma warning restore CA2020 // Prevent from behaviour change

        if (_streamWriter == null)
        {
          _CreateStreamWriter(true);
          reopenLogfile_AfterWriting = true;
        }

        // Example: the third entry, at 1234 ms with 512000 KB free, writes "003. 0001234, 512000,
        // <heap bytes>, <content>".
        _counter += 1;
        var mills = DebugTimer.GetMills();
        var availableRamKB = Convert.ToUInt32(Platform.Memory.AvailableBytes() / 1024);
        _streamWriter.Write(Counter.ToString("000"));
        _streamWriter.Write(". ");
        _streamWriter.Write(mills.ToString("#0000000"));
        _streamWriter.Write(", ");
        _streamWriter.Write(availableRamKB.ToString("#000000"));
        _streamWriter.Write(", ");
        _streamWriter.Write(GC.GetTotalMemory(false).ToString());  // don't bother to Collect because it will slow things down
        _streamWriter.Write(", ");
        _streamWriter.Write(content);
        _streamWriter.WriteLine();
      }
      catch (Exception)
      {
      }

      // Only a writer opened by this call is closed, so the writer opened by the constructor stays
      // open.
      if (reopenLogfile_AfterWriting)
        Close();
    }

    /// <summary>
    /// Nulling the writer makes the next Add reopen in append mode instead of overwriting.
    /// </summary>
    public virtual void Close()
    {
      try
      {
        if (_streamWriter != null)
        {
          _streamWriter.Flush();
          _streamWriter.Close();
          _streamWriter.Dispose();
          _streamWriter = null;
        }
      }
      catch (Exception )
      {
      }
    }
  }
}
