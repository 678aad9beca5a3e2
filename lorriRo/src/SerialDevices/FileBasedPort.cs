/*
 * Replays a file as if it were incoming serial data, releasing bytes at a fixed rate measured from
 * construction. BytesToRead works out how many bytes should be available by now. ReadExistingBytes
 * allocates that many bytes and reads them from the file, which moves the stream position that the
 * next BytesToRead subtracts. The write methods and most port properties throw, while Open, Close
 * and OnDetectionComplete do nothing.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace lorriRo.SerialDevices
{
    public class FileBasedPort : ISmartSerialPort
    {
        private readonly int _bytesPerSecond;
        private readonly FileStream _fileStream;
        private readonly DateTime _startTime;
        public string Name { get; private set; } = "FileBasedPort";

        public string Tag { get; set; }

        public bool IsUDP => false;

        public string PortName { get; private set; }

        public int ErrorCount { get; protected set; }

        public Application.Settings.Wifi.Brand Brand => Application.Settings.Wifi.Brand.UnknownType;

        public void OnDetectionComplete()
        {
        }

        public FileBasedPort(string fileName, int bytesPerSecond)
        {
            PortName = "FileBasedPort(" + fileName + ")";

            _bytesPerSecond = bytesPerSecond;
            // The file is opened read-only with no sharing, so other handles to it are refused
            // while this port exists. FileMode.Open makes the constructor throw if the file is
            // missing.
            _fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
            // All pacing is measured from this moment, so data starts flowing as soon as the
            // object is built, not when Open is called.
            _startTime = Time.Now;
        }

        public void Dispose()
        {
            _fileStream.Dispose();
        }

        public int BaudRate => 42;
        public int DataBits => throw new NotImplementedException();
        public Parity Parity => throw new NotImplementedException();
        public StopBits StopBits => throw new NotImplementedException();
        public bool IsOpen => throw new NotImplementedException();
        public bool DtrEnable
        {
            set { throw new NotImplementedException(); }
        }

        public void Open(int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
        }

        public void Close()
        {
        }

        public void WriteLines(string[] lines)
        {
            throw new NotImplementedException();
        }

        public void Write(string line)
        {
            throw new NotImplementedException();
        }

        public void WriteLine(string line)
        {
            throw new NotImplementedException();
        }

        public void WriteBytes(byte[] data)
        {
            throw new NotImplementedException();
        }

        public byte[] ReadExistingBytes()
        {
            var buffer = Utilities.AllocateBytes("FileBasedPort.ReadExistingBytes", BytesToRead());
            // Reading moves the stream position forward, which lowers the next BytesToRead result
            // by the same amount.
            _fileStream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        public string ReadExisting()
        {
            throw new NotImplementedException();
        }

        public int BytesToRead()
        {
            // If we're at the end of the file, then return 0
            if (_fileStream.Position == _fileStream.Length)
                return 0;

            // The application clock is refreshed first so that elapsed reflects the current time.
            Time.UpdateApplicationTime();
            var elapsed = Time.Now - _startTime;

            // Figure out how much data we should have now, based on seconds elapsed
            var totalSize = (int)elapsed.TotalSeconds * _bytesPerSecond;

            // If we've exhausted the file, then bound to end of file
            if (totalSize > _fileStream.Length)
                totalSize = (int)_fileStream.Length;

            // Given the position where we're at in the stream, how many more bytes should be there.
            var result = totalSize - (int)_fileStream.Position;

            // No more than 10,000 bytes at once, and never negative
            return Math.Max(0, Math.Min(result, 10000)); 
        }

        public void ListenOnce(string reason, Action<byte[]> callback)
        {
            throw new NotImplementedException();
        }

        public string ReadLine()
        {
            throw new NotImplementedException();
        }

        public int MaxBaud
        {
            get { return 230400; }
        }
    }
}
