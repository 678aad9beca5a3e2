using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
  public partial class Utilities
  {
    public static class MemoryStreams
    {
      /// <summary>
      /// Buffer reused by the main thread; other threads each get a smaller buffer of their own.
      /// </summary>
      public const int SharedBufferSize = 1200000; // Max of Dune one size is 1096352
      private static byte[] SharedBuffer;
      public const int OtherSharedBufferSize = 200000;
      private static byte[] ZeroBuffer = new byte[0];
      private static Dictionary<System.Threading.Thread, byte[]> OtherSharedBuffers = new Dictionary<System.Threading.Thread, byte[]>();

      private static System.IO.MemoryStream _currentMemoryStream = null; // for debugging purposes
      private static string _currentName; // for debugging purposes
      private static string _currentPath; // for debugging purposes

      ////////////////////////////////////////////////////////////////////

      private static byte[] _GetSharedBuffer(int length)
      {
        var currentThread = System.Threading.Thread.CurrentThread;
        bool isMainThread = lorriRo.CurrentState.IsMainThread;
        if (!isMainThread)
        {
          if (CurrentState.MainThread == null)
          {
            // If not set, see if this thread can be the main thread:
            if (s_AltMainThread == null)
              s_AltMainThread = currentThread;
            isMainThread = currentThread == s_AltMainThread;
          }
        }
        if (isMainThread)
        {
          if (SharedBuffer == null)
            SharedBuffer = lorriRo.Utilities.AllocateBytes("MemStream.GetShared.Shared", SharedBufferSize);
          return SharedBuffer;
        }

        byte[] buffer;
        // The per-thread dictionary is locked, so first uses on several threads do not race.
        lock (OtherSharedBuffers)
        if (!OtherSharedBuffers.TryGetValue(currentThread, out buffer))
        {
          // Too large a request off the main thread gets the empty buffer, so GetShared allocates
          // or falls back.
          if (length > OtherSharedBufferSize)
            return ZeroBuffer;
          buffer = new byte[OtherSharedBufferSize];
          OtherSharedBuffers[currentThread] = buffer;
        }
        return buffer;
      }


      ////////////////////////////////////////////////////////////////////
      private static System.Threading.Thread s_AltMainThread = null; // Android has two main threads due to blocking UI actions
      ////////////////////////////////////////////////////////////////////

      public static System.IO.Stream GetShared(string name, string path, System.IO.Stream sourceStream, int length, bool forceMemoryStream, out byte[] buffer)
      {
        buffer = null;
        byte[] shared = _GetSharedBuffer(length);
        // The shared buffer is reused only if the previous stream built on it has been disposed;
        // after a 5 ms wait the call gives up on it.
        if (length <= shared.Length)
        {
          buffer = shared;
          if (_currentMemoryStream != null && _currentMemoryStream.CanRead)
          {
            Log.WarnLimited("!!!!!! MemStream.GetShared() - previous MemoryStream is stil open: {0} bytes, {1} => {2}, {3} => {4}",
              length, _currentName, name, _currentPath, path);

            lorriRo.Utilities.ThreadSleep(5);
            if (_currentMemoryStream.CanRead)
            {
              Log.CodingError("!!!!!! MemStream.GetShared() - previous MemoryStream is stil open: {0} bytes, {1} => {2}, {3} => {4}",
              length, _currentName, name, _currentPath, path);
              buffer = null;
            }
            else
            {
              Log.CodingWarning("MemStream.GetShared() - previous MemoryStream was stil open, why?: {0}, {1}", _currentName, path);
            }

          }
        }

        if (buffer == null)
        {
          // Above 42000 bytes a failed share returns the source stream itself unless
          // forceMemoryStream is set.
          if (!forceMemoryStream && length > 42000)
          {
            Log.Warn("MemStream.GetShared() - failed to get shared, LARGE: {0}, Len={1}, MT={2}, Path={3}",
              name, length, lorriRo.CurrentState.IsMainThread, path);
            return sourceStream;
          }

          buffer = lorriRo.Utilities.AllocateBytes("MemStream.GetShared.Failed", length);
          Log.Warn("MemStream.GetShared() - failed to get shared: {0}, Len={1}, MT={2}, Path={3}",
            name, length, lorriRo.CurrentState.IsMainThread, path);
        }

        lock (shared)
        {
          // If this file has a really large source stream, such as the Earth vector file, moving it to memory here 
          // prevents running concurrect with other threads...
          int offset = 0;
          while (offset < length)
          {
            int read = sourceStream.Read(buffer, offset, length - offset);
            if (read <= 0)
              break;
            offset += read;
          }

          // The MemoryStream spans only the first length bytes of the buffer, so Length is length.
          System.IO.MemoryStream result = new System.IO.MemoryStream(buffer, 0, length);
          if (buffer == shared)
          {
            // The last stream on the shared buffer is remembered so the next call can detect it
            // still open.
            _currentMemoryStream = result;
            _currentName = name;
            _currentPath = path;
          }
          return result;
        }
      }
    }
  }
}
