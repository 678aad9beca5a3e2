using System;
using System.Drawing;
using Microsoft.Maui.Graphics;
#if WINUI
using Microsoft.UI.Xaml.Media.Imaging;
#elif ANDROID
using Android.Graphics;
#else
using System.Drawing.Imaging;
#endif

namespace lorriRo
{

#region Structs

    using SysPoint = System.Drawing.Point;
	using SysPointF = System.Drawing.PointF;
    using System.Xml.Serialization;

    public struct iPoint
    {
	    [XmlIgnore]
	    public int X;

	    [XmlAttribute]
	    public string XY
	    {
		    get
		    {
			    return X.ToString() + "," + Y.ToString();
		    }
		    set
		    {
			    try
			    {
				    string[] s = value.Split(',');
				    X = int.Parse(s[0]);
				    Y = int.Parse(s[1]);
			    }
			    catch (Exception ex)
			    {
				    Log.Error("iPoint.XY.Set() - exception: {0}, {1}", value, ex);
			    }
		    }
	    }

	    [XmlIgnore]
	    public int Y;
	    
        public iPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public iPoint(System.Drawing.Point p) : this(p.X, p.Y)
        {
        }

        public SysPoint ToPoint()
        {
            return new SysPoint(X, Y);
        }

        public static implicit operator System.Drawing.Point(iPoint p)
        {
            return new System.Drawing.Point(p.X, p.Y);
        }

        public static implicit operator iPoint(System.Drawing.Point p)
        {
            return new iPoint(p.X, p.Y);
        }
    }
    #endregion
}
