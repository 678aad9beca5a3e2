using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Data.SqlServerCe;
using Xamarin.Essentials;

namespace CoreGraphics
{
	public class UIImage
	{
		public int Height;

		public int Width;

		public static UIImage FromFile(string filename)
		{
			return new UIImage();
		}

		public void Dispose()
		{
		}
	}
}

namespace System.Windows.Forms
{
    public class Form
    {
    }
    public class MouseEventArgs : EventArgs
    {
        public int Clicks { get; set; }
        public int Delta { get; set; }
        public Point Location { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }
    public class UserControl { }   
}

namespace System.IO.Ports
{
	public class SerialPort
	{
        public string Name;

		public string PortName;

		public int BaudRate;

		public int DataBits;

		public Parity Parity;

		public StopBits StopBits;

		public bool IsOpen;

		public bool DtrEnable;

		public Handshake Handshake;

		public int WriteBufferSize;

		public int WriteTimeout;

		public int BytesToRead;

        public static List<string> GetPortNames()
        {
            return new List<string>();    
        }

        public SerialPort(string name, int baudRate)
        {
            Name= name;
            BaudRate = baudRate;
        }

        public SerialPort(string name, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            Name = name;
            BaudRate = baudRate;
            Parity= parity;
            this.DataBits = dataBits;
            StopBits= stopBits;
        }

		public void Dispose()
		{
		}

		public event SerialErrorReceivedEventHandler ErrorReceived;

		public void Open()
		{
		}

		public void Write(byte[] data, int offset, int length)
		{
		}

		public void Write(string text)
		{
		}

		public void Close()
		{
		}

		public string ReadExisting()
		{
            return "";
		}

        public string ReadLine()
        {
            return "";
        }

		public void Read(byte[] buffer, int offset, int length)
		{
		}

		public event SerialDataReceivedEventHandler DataReceived;
	}

	public class SerialDataReceivedEventArgs : EventArgs
	{
        public SerialData EventType;
    }

	public class SerialErrorReceivedEventArgs : EventArgs
	{
		public SerialError EventType;

	}
}


namespace System.Drawing
{
    public class Brush : IDisposable
    {
        public Color Color;

#if __ANDROID__
        void IDisposable.Dispose() { }
#else
        public void Dispose() { }
#endif
    }

    public class SolidBrush : Brush
    {
        public SolidBrush(Color color)
        {
            this.Color = color;
        }
    }

    public class Font
    {
        public FontFamily FontFamily { get; private set; }
        public float Size;
        public FontStyle Style { get; private set; }

        public Font(string fontName, float ptSize, FontStyle style)
        {
            this.FontFamily = new FontFamily(fontName);
            this.Size = ptSize;
            this.Style = style;
        }
    }

    public class Pen
    {
        public System.Drawing.Drawing2D.DashStyle DashStyle;

        public Pen(Color c) : this(c, 1)
        {
            
        }

        public Color Color = System.Drawing.Color.Magenta;
        public float Width = 1;

        public Pen(Color c, float width)
        {
            this.Color = c;
            this.Width= width;
        }

        public Pen Clone()
        {
            return new Pen(this.Color, this.Width);
        }
    }
}

namespace System.Data.SqlServerCe
{
    public class SqlCeCommand : IDisposable
    {
        public string CommandText;

        /// <summary> The values the command's @names stand for. </summary>
        public SqlCeParameterCollection Parameters { get; } = new SqlCeParameterCollection();

        public SqlCeDataReader ExecuteReader()
        {
            return new SqlCeDataReader();
        }

        public void Dispose()
        {
        }

        public void ExecuteNonQuery()
        {
        }
    }

    public class SqlCeParameterCollection : Dictionary<string, object>
    {
        public void AddWithValue(string parameterName, object value)
        {
            this[parameterName] = value;
        }
    }

    public class SqlCeConnection
    {
        public SqlCeConnection(string connectionString)
        {
        }

        public void Open() 
        { 
        }

        public void Close() 
        { 
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand();
        }
    }

    public class SqlCeDataReader : IDisposable
    {
        public bool Read() { return false; }
        public string this[string fieldName] { get { return "fieldname"; } }

        public void Close() { }
        public void Dispose() { }
        public int GetOrdinal(string name) { return 0; }
        public DateTime GetDateTime(int ordinal) { return DateTime.Now; }
        public bool GetBoolean(int ordinal) { return ordinal==0 ? false : true; }
        public int GetInt32(int ordinal) { return ordinal; }
        public double GetDouble(int ordinal) { return ordinal; }
    }

    public class SqlCeEngine
    {
        public string LocalConnectionString;

        public SqlCeEngine()
        {

        }

        public SqlCeEngine(string connectionString)
        {

        }

        public void CreateDatabase()
        {

        }

        public void Upgrade()
        {

        }
    }
}

namespace Microsoft.VisualBasic
{
    public class VisualBasic
    {

    }

    public static class Interaction
    {
        public static void Beep() { }
    }

    public class Conversion
    {
        public static double Val(string inputStr)
        {
            try
            {
                inputStr = inputStr.TrimStart();
                if (inputStr == "" || !(Char.IsDigit(inputStr[0]) || inputStr[0] == '-' || inputStr[0] == '+' || inputStr[0] == '.')) return 0;
                while (inputStr.Length > 0 && !Char.IsDigit(inputStr[inputStr.Length - 1]))
                    inputStr = inputStr.Substring(0, inputStr.Length - 1); // strip off all trailing characters until a numeral is found
                if (inputStr.Length == 0) return 0;
                return(double.Parse(inputStr, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch(Exception ex)
            {
                lorriRo.Log.Error("Conversion.Val() - exception: {0}, {1}", inputStr, ex);
                return 0;
            }
        }

        public static int Fix(int Number)
        {
            return Number;
        }

        public static string Hex(int Number)
        {
            return string.Format("{0:X}", Number);
        }
    }

    public class Information
    {
        public static int UBound(string[] elements, int a)
        {
            return a;
        }
    }

    public sealed class Strings
    {
        public static string Trim(string text)
        {
            return text.Trim();
        }

        public static char Chr(int CharCode)
        {
            return (char) CharCode;
        }

        public static int Asc(string str)
        {
            return str[0];
        }

        public static int Len(string Expression)
        {
            if (Expression == null)
            {
                return 0;
            }
            return Expression.Length;
        }
    }
}

namespace Microsoft.VisualBasic.CompilerServices
{
    public sealed class ObjectFlowControl
    {
        public static void CheckForSyncLockOnValueType(object Expression)
        {
        }
    }

    public class LikeOperator
    {
        public static bool LikeString(string source, string pattern, CompareMethod CompareOption)
        {
            try
            {
                return CreateRegex(pattern).IsMatch(source);
            }
            catch (Exception)
            {
                lorriRo.Log.ErrorLimited("Invalid Regex Pattern: {0}, {1}", source, pattern);
                return false;
            }
        }

        public static bool LikeString(string Source, Regex regex, CompareMethod CompareOption)
        {
            return regex.IsMatch(Source);
        }

        public static Regex CreateRegex(string pat)
        {
            if (pat.Contains("#"))
            {
                pat = pat.Replace("#", "\\d");
            }
            if (pat.Contains('?'))
            {
                pat = pat.Replace('?', '.');
            }
            if (pat.Contains('*'))
			{
				pat = pat.Replace("*", ".*");
			}
            return new Regex(pat);
        }
    }
}

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static void ShowSettingsUI()
        {
            Microsoft.Maui.ApplicationModel.AppInfo.ShowSettingsUI();
        }
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action)
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(action);
        }
    }
}
