using Xunit;

namespace lorriRo.Tests
{
	/// <summary>GL bitmaps are made on the GL thread only (no failed assertion on the map's paths).</summary>
	public class GLThreadTests
	{
		// The airport information's map preview (as AirportInfoDisplay makes it, off the GL thread): not GL-only, so its
		// transparent overlay is made at once as a plain bitmap, not with a GPU surface on the GL thread's context.
		[Fact]
		public void APictureBoxMapMadeOffTheGLThreadMakesAPlainOverlay()
		{
			TestSetup.StartApp();
			Assert.False(SKGLRenderer.IsGLThread);
			var map = new Map("AptInfoDisplay", 256, 256, null, false, false, null, false);
			Assert.False(map.IsGLOnly);
			Assert.False(map.TransOverlay.Bitmap.IsGLOnly);
		}
	}
}
