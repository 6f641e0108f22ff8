// Stand-in for SkiaSharp.Views.WPF, which NuGet doesn't serve here: an element that lets
// SkiaSharp draw into a bitmap of its size in device pixels and shows that bitmap.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.Desktop
{
	/// <summary>
	/// Carries the surface to draw on for one repaint.
	/// </summary>
	public class SKPaintSurfaceEventArgs : EventArgs
	{
		public SKPaintSurfaceEventArgs(SKSurface surface)
		{
			Surface = surface;
		}

		public SKSurface Surface { get; }
	}
}

namespace SkiaSharp.Views.WPF
{
	/// <summary>
	/// Raises PaintSurface each time WPF renders it; InvalidateVisual asks for a repaint.
	/// </summary>
	public class SKElement : FrameworkElement
	{
		WriteableBitmap _bitmap;

		public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

		/// <summary>
		/// Sizes the bitmap in device pixels, so the handler scales by the DPI factor itself,
		/// and draws the bitmap over the element's own size.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
			DpiScale dpi = VisualTreeHelper.GetDpi(this);
			int width = (int)(ActualWidth * dpi.DpiScaleX);
			int height = (int)(ActualHeight * dpi.DpiScaleY);
			if (width <= 0 || height <= 0)
			{
				return;
			}

			if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
			{
				_bitmap = new WriteableBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32, null);
			}

			_bitmap.Lock();
			SKImageInfo info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
			using (SKSurface surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
			{
				PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface));
				surface.Canvas.Flush();
			}
			_bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
			_bitmap.Unlock();

			drawingContext.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
		}
	}
}
