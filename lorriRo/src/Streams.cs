/*
 * Wraps file and stream operations: whole-file reads and writes, copies between streams with
 * SharpZipLib's StreamUtils, and reading a stream fully into bytes or a MemoryStream. Copies draw
 * a scratch buffer from a one-slot cache through GetBuffer and hand it back with ReleaseBuffer.
 * Progress from StreamUtils arrives on a private ProgressHandler event. That event is attached
 * only while ProgressUpdated has subscribers, and forwards each report as a sender and a byte
 * count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using System.Linq;


namespace lorriRo
{
  public partial class Utilities
  {
    public class Streams
    {
      ////////////////////////////////////////////////////////////////////////////
      public static bool InputStreamToFile(System.IO.Stream stream, string outPath)
      {
        // Copies in 1000-byte chunks until a read returns nothing. outPath is created or
        // overwritten, and disposing the reader closes the input stream. Any exception is logged
        // and gives false.
        try
        {
          using (var inputStream = new BinaryReader(stream))
          {
            byte[] data = new byte[1000];
            using (Stream outStream = new FileStream(outPath, FileMode.Create, FileAccess.Write))
            {
              using (BinaryWriter bw = new BinaryWriter(outStream))
              {
                while (true)
                {
                  var readCount = inputStream.Read(data, 0, 1000);
                  if (readCount <= 0)
                    break;
                  bw.Write(data, 0, readCount);
                }
              }
            }
          }
          return true;
        }
        catch (Exception ex)
        {
          Log.Error("InputStreamToFile() - failed: {0}, {1}", outPath, ex);
          return false;
        }
      }

      ////////////////////////////////////////////////////////////////////

      public static void WriteAllBytes(string filepath, byte[] data)
      {
        File.WriteAllBytes(filepath, data);
      }

      public static void WriteAllText(string filepath, string allText)
      {
        File.WriteAllText(filepath, allText);
      }

      public static string[] ReadAllLines(string filepath)
      {
        return File.ReadAllLines(filepath);
      }

      public static string[] ReadAllLines(System.IO.Stream stream)
      {
        // A null stream gives an empty array. The stream is closed in every case, including when
        // reading throws.
        if (stream == null)
          return new string[] { };
        var lines = new System.Collections.Generic.List<string>();
        StreamReader sr = null;
        try
        {
          sr = new System.IO.StreamReader(stream);
          while (!sr.EndOfStream)
          {
            string line = sr.ReadLine();
            if (line != null)
              lines.Add(line);
          }
          return lines.ToArray();
        }
        finally
        {
          if (sr != null)
          {
            sr.Close();
            sr.Dispose();
          }
          stream.Close();
        }
      }

      public static string ReadAllText(string filepath)
      {
        return System.IO.File.ReadAllText(filepath);
      }

      public static void WriteAllLines(string filepath, string[] lines)
      {
        // Joins the lines with CRLF and writes no line ending after the last line.
        string s = "";
        foreach (var line in lines)
        {
          if (s != "")
            s += "\r\n";
          s += line;
        }
        WriteAllText(filepath, s);
      }

      static event Action<object, long> _progressUpdated = null;

      /// <summary>
      /// The first subscriber hooks DispatchProgressUpdate onto the native event, and removing the
      /// last one unhooks it, so StreamUtils reports progress only while someone listens.
      /// </summary>
      public static event Action<object, long> ProgressUpdated
      {
        add {
          _progressUpdated += value;
          if (_NativeProgressUpdated == null)
          {
            _NativeProgressUpdated += DispatchProgressUpdate;
          }
        }
        remove {
          _progressUpdated -= value;
          try
          {
            if (_progressUpdated == null && _NativeProgressUpdated != null)
              _NativeProgressUpdated -= DispatchProgressUpdate;
          }
          catch (Exception ex)
          {
            Log.Error("ProgressUpdated.Remove() - exception: {0}", ex);
          }
        }
      }

      private static event ProgressHandler _NativeProgressUpdated = null;

      /// <summary>
      /// Forwards only the processed byte count from the SharpZipLib event arguments.
      /// </summary>
      private static void DispatchProgressUpdate(object sender, ProgressEventArgs e)
      {
        if (_progressUpdated != null)
          _progressUpdated(sender, e.Processed);
      }

      /// <summary>
      /// One-slot buffer cache. GetBuffer takes the cached array or allocates BufferSize bytes,
      /// then empties the slot. ReleaseBuffer refills the slot only if it is empty, and accepts an
      /// array of any size.
      /// </summary>
      public static byte[] Buffer = null;

      public static byte[] GetBuffer()
      {
        byte[] buffer = Buffer;
        if (buffer == null)
          buffer = new byte[BufferSize];
        Buffer = null;
        return buffer;
      }

      public static void ReleaseBuffer(byte[] buffer)
      {
        if (Streams.Buffer != null)
          return;
        Streams.Buffer = buffer;
      }

      public static int BufferSize = 4096;
      public static bool ResetPositionOnOutputMemoryStream = true;

      ////////////////////////////////////////////////////////////////////

      public static MemoryStream GetMemoryStreamWithBufferAccess(Int64 size)
      {
        // The array is fixed at size, so the stream cannot grow past it. publiclyVisible lets
        // callers reach the array through GetBuffer.
        return new MemoryStream(new byte[size], 0, (int)size, true, true);
      }

      ////////////////////////////////////////////////////////////////////

      public static void CopyStream(Stream source, Stream destination)
      {
        Streams.CopyStream(source, destination, null, null, string.Empty);
      }

      ////////////////////////////////////////////////////////////////////

      public static void CopyStream(Stream source, Stream destination, ProgressHandler progressHandler)
      {
        Streams.CopyStream(source, destination, progressHandler, null, string.Empty);
      }

      ////////////////////////////////////////////////////////////////////

      public static void CopyStream(Stream source, Stream destination, ProgressHandler progressHandler, object progressSender, string streamName)
      {
        byte[] buffer = Streams.GetBuffer();
        // Progress every half second is requested only when a subscriber or a handler exists. The
        // two handlers are combined into one delegate.
        if (_NativeProgressUpdated != null || progressHandler != null)
        {
          StreamUtils.Copy(source, destination, buffer, _NativeProgressUpdated + progressHandler, TimeSpan.FromSeconds(0.5), progressSender, streamName);
        }
        else
        {
          StreamUtils.Copy(source, destination, buffer);
        }
        ////////////////////////////////////////////////////////////////////
        Streams.ReleaseBuffer(buffer);
      }

      /// <summary>
      /// Returns the full Length, not what remains after the current position. A stream that cannot
      /// seek, or that throws, gives -1.
      /// </summary>
      public static long TryGetLength(Stream stream)
      {
        try
        {
          if (stream.CanSeek == false)
            return -1;
          return stream.Length;
        }
        catch (Exception) { }
        return -1;
      }

      /// <summary>
      /// A known positive length is read straight into an exact-size array. A zero or unknown
      /// length falls back to copying into a growing MemoryStream.
      /// </summary>
      public static byte[] ReadAllBytes(Stream source)
      {
        Int64 size = TryGetLength(source);
        if (size > 0)
        {
          var result = Utilities.AllocateBytes("Streams.ReadAllBytes", size);
          StreamUtils.ReadFully(source, result);
          return result;
        }

        MemoryStream destination = new MemoryStream();
        CopyStream(source, destination);
        return destination.ToArray();
      }

      ////////////////////////////////////////////////////////////////////
      public static MemoryStream ReadAllToMemoryStream(Stream source)
      {
        return ReadAllToMemoryStream(source, (int)TryGetLength(source));
      }

      /// <summary>
      /// A positive length gives a fixed-size stream, so the source must not supply more bytes than
      /// that. The position is reset so the result reads from the start.
      /// </summary>
      public static MemoryStream ReadAllToMemoryStream(Stream source, int length)
      {
        MemoryStream destination;
        if (length > 0)
          destination = GetMemoryStreamWithBufferAccess(length);
        else
          destination = new MemoryStream();
        CopyStream(source, destination);
        destination.Position = 0;
        return destination;
      }

      //////////////////////////////////////////////////////////////////////

      public static void OnProgressUpdate(object sender, ProgressEventArgs progress)
      {
      }

    } // Class Streams
  }
}
