/*
 * Contract for a 3D view: viewport bounds with a change event, and a Skia blit callback.
 */
namespace lorriRo.Vision3D
{
	using System;
	
	public interface IView3D
	{
		bool IsActive { get; }
		bool IsFastUpdated { get; }
		System.Drawing.Rectangle ViewportBounds { get; }
		event Action<System.Drawing.Rectangle> ViewportBoundsChanged;
		void OnBlitted(SkiaSharp.SKCanvas canvas);
	}
}
