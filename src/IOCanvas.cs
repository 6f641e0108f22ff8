/*
 * Draws the pin states of the I/O ports as rows of circles on a SkiaSharp surface hosted inside a
 * WPF Canvas. SetValue and SetDirections store per-port bit masks in two dictionaries keyed by the
 * ports in PortConfig.PinPrefix. SetValue also sets a dirty flag, and Invalidate requests a
 * repaint only when that flag is set or the caller forces it. OnPaintSurface then reads both
 * masks, IsRunning and PortSubscriptionMap to choose a paint for each pin.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.SPICE3.TraceBuffer;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using OBNELIN.SPICE3;

namespace SPICE3VirtualPointer
{
	class IOCanvas : System.Windows.Controls.Canvas
	{
		SKElement _skElement;
		bool _isDirty;
		public bool IsRunning { get; set; }
		/// <summary>
		/// Indexed as [unsubscribed, direction bit, value bit]: layer 0 holds filled paints for
		/// subscribed ports, and layer 1 holds outline paints whose two value entries share a
		/// colour, so the value does not show for unsubscribed ports.
		/// </summary>
		SKPaint[,,] _colors;
		SKPaint _labelPaint;
		SKFont _labelFont;

		Dictionary<IOPort, int> _valueMap;
		Dictionary<IOPort, int> _directionMap;
		public Dictionary<IOPort, bool> PortSubscriptionMap;

		public IOCanvas()
		{
			_isDirty = true;
			_colors = new SKPaint[,,]
			{
				{
					{ new SKPaint { Color=SKColor.Parse("060"), Style=SKPaintStyle.Fill }, new SKPaint { Color= SKColor.Parse("0f0"), Style=SKPaintStyle.Fill } },
					{ new SKPaint { Color=SKColor.Parse("600"), Style=SKPaintStyle.Fill }, new SKPaint { Color= SKColor.Parse("f00"), Style=SKPaintStyle.Fill } },
				},
				{
					{ new SKPaint { Color=SKColor.Parse("060"), Style=SKPaintStyle.Stroke }, new SKPaint { Color= SKColor.Parse("060"), Style=SKPaintStyle.Stroke } },
					{ new SKPaint { Color=SKColor.Parse("600"), Style=SKPaintStyle.Stroke }, new SKPaint { Color= SKColor.Parse("600"), Style=SKPaintStyle.Stroke } },
				}
			};
			_labelPaint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill };
			_labelFont = new SKFont { Size = 11f };

			// OnPaintSurface looks up every PortConfig.PinPrefix key here, so each painted port
			// needs an entry or painting throws.
			PortSubscriptionMap = new Dictionary<IOPort, bool>
			{
				{ IOPort.Port_A, false },
				{ IOPort.Port_B, false },
				{ IOPort.Port_C, false },
				{ IOPort.Port_D, false },
				{ IOPort.Port_E, false },
				{ IOPort.UniPort0, false },
				{ IOPort.UniPort1, false },
			};

			_valueMap = new Dictionary<IOPort, int>();
			_directionMap = new Dictionary<IOPort, int>();
			// Seeding both maps with zero for every painted port lets SetValue's read-modify-write
			// and the paint lookups always find an entry.
			foreach (IOPort port in PortConfig.PinPrefix.Keys)
			{
				_valueMap[port] = 0;
				_directionMap[port] = 0;
			}

			_skElement = new SKElement
			{
				Height = 200,
				Width = 500,
			};
			_skElement.PaintSurface += OnPaintSurface;
			this.Children.Add(_skElement);
		}

		/// <summary>
		/// Each direction covers pinsPerGroup consecutive pins, and Output sets their bits; with 4
		/// pins per group, [Input, Output] gives mask 0xF0. The dirty flag is not set here, so the
		/// new mask appears on the next repaint.
		/// </summary>
		public void SetDirections(IOPort port, IODirection[] directions)
		{
			// bit mask
			int mask = 0;

			int pinsPerGroup = PortConfig.GetPinsPerGroup(port);

			int g = 0;
			foreach (IODirection d in directions)
			{
				if (d == IODirection.Output)
				{
					for (int p = 0; p < pinsPerGroup; ++p)
					{
						mask |= (1 << (p + g));
					}
				}

				g += pinsPerGroup;
			}

			_directionMap[port] = mask;
		}

		public void Invalidate(bool force)
		{
			if (!_isDirty && !force)
			{
				return;
			}

			_skElement.InvalidateVisual();
			// Clearing the flag means repeated unforced calls skip redrawing until SetValue
			// reports new data.
			_isDirty = false;
		}

		public void SetValue(TraceEventType eventType, int value)
		{
			IOPort port;
			switch (eventType)
			{
				case TraceEventType.OutPort0: port = IOPort.Port_A; break;
				case TraceEventType.OutPort1: port = IOPort.Port_B; break;
				case TraceEventType.OutPort2: port = IOPort.Port_C; break;
				case TraceEventType.OutPort3L:
				case TraceEventType.OutPort3H: port = IOPort.Port_D; break;
				case TraceEventType.OutPort4L:
				case TraceEventType.OutPort4H: port = IOPort.Port_E; break;
				case TraceEventType.OutUniPort0: port = IOPort.UniPort0; break;
				case TraceEventType.OutUniPort1: port = IOPort.UniPort1; break;
				// Only output events map to a port; any other event type is rejected.
				default: throw new ArgumentException(string.Format("Invalid event: {0}", eventType));
			}

			// The H events carry the upper byte of a 16-bit port, so value 0x03 on OutPort3H
			// stores 0x03 in bits 8 to 15. An L or H event keeps the other half's byte.
			int shift;
			int keep;
			switch (eventType)
			{
				case TraceEventType.OutPort3L:
				case TraceEventType.OutPort4L: shift = 0; keep = 0xFF00; break;
				case TraceEventType.OutPort3H:
				case TraceEventType.OutPort4H: shift = 8; keep = 0x00FF; break;
				// Full-width ports replace their whole stored value.
				default: shift = 0; keep = 0; break;
			}

			// Example: port D holds 0x1234 and OutPort3L brings 0xAB, giving (0x1234 & 0xFF00) |
			// 0xAB = 0x12AB.
			_valueMap[port] = (_valueMap[port] & keep) | (value << shift);
			_isDirty = true;
		}

		void OnPaintSurface(object sender, SkiaSharp.Views.Desktop.SKPaintSurfaceEventArgs e)
		{
			SKCanvas canvas = e.Surface.Canvas;
			float pixelScale = 1;
			// Drawing uses device-independent units scaled to device pixels, falling back to 1
			// when the main window has no presentation source yet.
			PresentationSource source = PresentationSource.FromVisual(App.Current.MainWindow);
			if (source != null)
			{
				pixelScale = (float)source.CompositionTarget.TransformToDevice.M11;
			}
			canvas.Scale(pixelScale);

			canvas.Clear(SKColor.Parse("222"));

			int totalPinCount = 24;
			for (int i = 0; i < totalPinCount; ++i)
			{
				// Header labels run from 23 down to 0, so the highest bit sits in the leftmost
				// column.
				canvas.DrawText((totalPinCount - i - 1).ToString(), new SKPoint(16 * i + 4, 12), SKTextAlign.Left, _labelFont, _labelPaint);
			}

			// Row 0 holds the header, so ports start at row 1 in PinPrefix key order.
			int portIndex = 1;
			foreach (IOPort port in PortConfig.PinPrefix.Keys)
			{
				int curValue = _valueMap[port];
				int curDirection = _directionMap[port];
				int pinCount = PortConfig.GetPinCount(port);
				for (int i = 0; i < pinCount; ++i)
				{
					// Pin i goes in column 23 - i, under its label; pin 0 lands at x = 10 + 23 *
					// 16 = 378.
					float x = 10 + (totalPinCount - i - 1) * 16;
					float y = 10 + portIndex * 16;

					// While stopped, every pin is drawn with value 0.
					int bit = IsRunning ? (curValue & (1 << i)) >> i : 0;
					int dir = (curDirection & (1 << i)) >> i;

					int unsubscribed = PortSubscriptionMap[port] == true ? 0 : 1;
					canvas.DrawCircle(new SKPoint(x, y), 7f, _colors[unsubscribed, dir, bit]);
				}

				++portIndex;
			}
		}
	}
}
