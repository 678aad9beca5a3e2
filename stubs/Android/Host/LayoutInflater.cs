// Part of the Android host stand-in (namespace AndroidHost): builds a view tree from a layout file
// in res/layout (HostConfig.ResourcesDir), as Android's LayoutInflater does. The layout's file name
// is the name of its constant in ResourceConstant.Layout; android:id names a ResourceConstant.Id.
using System.Xml.Linq;
using Android.Content;
using Android.Views;

namespace AndroidHost
{
	public static class LayoutInflater
	{
		static readonly XNamespace s_android = "http://schemas.android.com/apk/res/android";

		internal static IEnumerable<View> Inflate(Context context, int layoutResID)
		{
			string name = _NameOf(typeof(_Microsoft.Android.Resource.Designer.ResourceConstant.Layout), layoutResID)
				?? throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + layoutResID.ToString("x"));
			string file = Path.Combine(HostConfig.ResourcesDir, "layout", name + ".xml");
			var root = XDocument.Load(file).Root;
			if (root.Name.LocalName == "merge")
				return root.Elements().Select(e => _Build(context, e)).ToList();
			return new[] { _Build(context, root) };
		}

		static string _NameOf(Type constants, int value)
		{
			return constants.GetFields().FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == value)?.Name;
		}

		static int _IdOf(string name)
		{
			var f = typeof(_Microsoft.Android.Resource.Designer.ResourceConstant.Id).GetField(name)
				?? throw new InvalidDataException("no id named " + name);
			return (int)f.GetRawConstantValue();
		}

		static View _Build(Context context, XElement e)
		{
			View v;
			switch (e.Name.LocalName)
			{
				case "ImageView": v = new Android.Widget.ImageView(context); break;
				// LinearLayout and RelativeLayout become FrameLayout here, so children are not
				// stacked or placed relative to each other as Android would place them.
				case "FrameLayout":
				case "LinearLayout":
				case "RelativeLayout": v = new Android.Widget.FrameLayout(context); break;
				case "GridLayout": v = new Android.Widget.GridLayout(context); break;
				case "SkiaSharp.Views.Android.SKCanvasView": v = new SkiaSharp.Views.Android.SKCanvasView(context); break;
				case "SkiaSharp.Views.Android.SKGLSurfaceView": v = new SkiaSharp.Views.Android.SKGLSurfaceView(context); break;
				default: throw new InvalidDataException("layout: unknown view " + e.Name.LocalName);
			}
			// Only id, a colour background and visibility are read. Other attributes, such as
			// sizes and margins, are ignored, unlike Android.
			string id = (string)e.Attribute(s_android + "id");
			if (id != null)
				v.Id = _IdOf(id.Substring(id.IndexOf('/') + 1));
			string bg = (string)e.Attribute(s_android + "background");
			if (bg != null && bg.StartsWith("#"))
				v._background = _ParseColor(bg);
			switch ((string)e.Attribute(s_android + "visibility"))
			{
				case "invisible": v.Visibility = ViewStates.Invisible; break;
				case "gone": v.Visibility = ViewStates.Gone; break;
			}
			if (v is ViewGroup g)
				foreach (var c in e.Elements())
					g.AddView(_Build(context, c));
			return v;
		}

		static Android.Graphics.Color _ParseColor(string s)
		{
			uint argb = Convert.ToUInt32(s.Substring(1), 16);
			if (s.Length == 7)
				argb |= 0xFF000000;
			return new Android.Graphics.Color((int)argb);
		}
	}
}
