using System;
using System.Runtime.InteropServices;

namespace lorriRo
{
    public static partial class ImageUtility
    {
        /// <summary>
        /// Serial port access by file descriptor, done with the C library: open the device
        /// read/write as a raw port at the given baud rate, and close it.
        /// </summary>
        public static unsafe class DLL
        {
            private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
            private const int TCSANOW = 0;

            [DllImport("libc", SetLastError = true)]
            private static extern int open(byte* path, int flags);

            [DllImport("libc", SetLastError = true)]
            private static extern int close(int fd);

            [DllImport("libc", SetLastError = true)]
            private static extern int tcgetattr(int fd, byte* termios);

            [DllImport("libc", SetLastError = true)]
            private static extern int tcsetattr(int fd, int optionalActions, byte* termios);

            [DllImport("libc")]
            private static extern void cfmakeraw(byte* termios);

            [DllImport("libc", SetLastError = true)]
            private static extern int cfsetspeed(byte* termios, uint speed);

            /// <summary>
            /// Opens the NUL-terminated ASCII device path; returns the descriptor, or a negative
            /// value when the device cannot be opened or set up.
            /// </summary>
            public static int OpenSerialPort(char* path, int baudRate)
            {
                uint speed = _SpeedCode(baudRate);
                if (speed == 0)
                    return -3;
                int fd = open((byte*)path, O_RDWR | O_NOCTTY | O_NONBLOCK);
                if (fd < 0)
                    return -1;
                // struct termios is 60 bytes on Linux; the buffer leaves room for other layouts.
                byte* termios = stackalloc byte[256];
                if (tcgetattr(fd, termios) == 0)
                {
                    cfmakeraw(termios);
                    if (cfsetspeed(termios, speed) != 0 || tcsetattr(fd, TCSANOW, termios) != 0)
                    {
                        close(fd);
                        return -2;
                    }
                }
                return fd;
            }

            public static void CloseSerialPort(int fd)
            {
                close(fd);
            }

            /// <summary>
            /// The termios speed constants (B4800 ...) for the usual NMEA rates; 0 for any other.
            /// </summary>
            private static uint _SpeedCode(int baudRate)
            {
                switch (baudRate)
                {
                    case 1200: return 9;
                    case 2400: return 11;
                    case 4800: return 12;
                    case 9600: return 13;
                    case 19200: return 14;
                    case 38400: return 15;
                    case 57600: return 0x1001;
                    case 115200: return 0x1002;
                    case 230400: return 0x1003;
                    default: return 0;
                }
            }
        }
    }
}
