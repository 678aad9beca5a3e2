// Stand-in for the resource designer base that .NET for Android generates from res/
// (_Microsoft.Android.Resource.Designer): the ids of the layouts, views and drawables in
// lorriRo/Resources. The main layouts keep the numbers the app head names (2131296264-2131296269).
namespace _Microsoft.Android.Resource.Designer
{
	public class ResourceConstant
	{
		public class Drawable
		{
			public const int efb_icon = 2131165184;
			public const int splash = 2131165185;
			public const int splash_landscape = 2131165186;
			public const int splash_moveData = 2131165187;
		}

		public class Id
		{
			public const int imageView = 2131230720;
			public const int imageViewSKIA = 2131230721;
			public const int imageViewSKIAGL = 2131230722;
		}

		public class Layout
		{
			public const int LayoutFormSKIA = 2131296262;
			public const int LayoutFormSKIAGL = 2131296263;
			public const int Main_NATIVE = 2131296264;
			public const int Main_Landscape_NATIVE = 2131296265;
			public const int Main_Landscape_SKIA = 2131296266;
			public const int Main_MoveData_NATIVE = 2131296267;
			public const int Main_MoveData_SKIA = 2131296268;
			public const int Main_SKIA = 2131296269;
		}

		public class Style
		{
			public const int Color_Splash = 2131361792;
		}
	}

	public class Resource : ResourceConstant
	{
	}
}
