// Stand-in for Android.Widget of Mono.Android: only the members the program calls.
using Android.Content;
using Android.Views;

namespace Android.Widget
{
	/// <summary>An image view; the splash images are blank placeholders, so it shows its background.</summary>
	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
	}

	public class GridLayout : ViewGroup
	{
		public GridLayout(Context context) : base(context) { }

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams() : base(WrapContent, WrapContent) { }

			public GravityFlags Gravity { get; private set; }

			public void SetGravity(GravityFlags gravity) => Gravity = gravity;
		}
	}
}
