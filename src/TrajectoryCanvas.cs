/*
 * Draws a live 2D trajectory from trace events on a SkiaSharp surface inside a WPF canvas, with
 * zoom and middle-button panning. SetValue pairs X and Y output requests into positions and stores
 * each one, with its event time and the current gate state, in a fixed-size ring buffer.
 * OnPaintSurface reads back the entries from the last _recordTime of trace time and draws them as
 * paths. Older parts of the trail are fainter, and colour follows the gate state. The wheel and
 * drag handlers change _zoom and the ScrollBar properties, and OnPaintSurface turns these into
 * pixel offsets. SetValue does not repaint, so the caller must call Invalidate afterwards.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.TraceBuffer;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using SPICE3VirtualPointer.Properties;
using Point = System.Windows.Point;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using PropertyChangedEventHandler = System.ComponentModel.PropertyChangedEventHandler;
using SkiaSharp.Views.Desktop;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace SPICE3VirtualPointer
{
    /// <summary>
    /// Raises PropertyChanged for the scroll and viewport properties so that outside controls can
    /// follow the zoom and pan state.
    /// </summary>
    internal class TrajectoryCanvas : Canvas, INotifyPropertyChanged
    {
        /// <summary>
        /// Hosts all drawing and receives the mouse input, and it is resized to fill this canvas.
        /// </summary>
        readonly SKElement _skElement;
        /// <summary>
        /// Fills the pointer dot at the newest position while the gate is on.
        /// </summary>
        readonly SKPaint _paintPointMark = new SKPaint
        {
            Color = SKColor.Parse("f10"),
            IsStroke = false,
            IsAntialias = true
        };

        /// <summary>
        /// Fills the pointer dot while the gate is off.
        /// </summary>
        readonly SKPaint _paintPointJump = new SKPaint
        {
            Color = SKColor.Parse("1f0"),
            IsStroke = false,
            IsAntialias = true
        };

        /// <summary>
        /// Sets both the number of fade steps for the trail and the number of chunks the visible
        /// window is split into.
        /// </summary>
        const int _lineColors = 10;
        readonly SKPaint[] _paintMark = new SKPaint[_lineColors];
        readonly SKPaint[] _paintJump = new SKPaint[_lineColors];

        readonly SKPaint _gridPaint = new SKPaint
        {
            Color = SKColors.Gray,
            IsStroke = true,
            StrokeWidth = 0
        };

        /// <summary>
        /// Radius in device-independent units, because the canvas is scaled by the DPI factor
        /// before drawing.
        /// </summary>
        int _pointerRadius = 3;

        /// <summary>
        /// Kept at 1 or more by OnMouseWheel, so the view can zoom in but never shrink below the
        /// fitted size.
        /// </summary>
        float _zoom = 1;
        bool _scrollBarEnabledX;
        bool _scrollBarEnabledY;
        double _viewPortSizeX = 1;
        double _viewPortSizeY = 1;
        /// <summary>
        /// Clamped to 0..1 by the property setters. A value of 0.5 gives a zero pan offset.
        /// </summary>
        double _scrollBarValueX = 0.5;
        double _scrollBarValueY = 0.5;
        /// <summary>
        /// Mouse position at the last drag step, or null when no drag is active.
        /// </summary>
        Point? _lastDrag;
        const int _eventSkip = 0;
        /// <summary>
        /// Divisor that maps raw signed positions to roughly -1..1 before _scale is applied.
        /// </summary>
        float _maxPosition = 524287;
        /// <summary>
        /// Ring buffer length. Once the write index wraps, the oldest entries are overwritten.
        /// </summary>
        const int _bufferSize = 200000;

        /// <summary>
        /// Next slot to write in _currentPositions, and always kept below _bufferSize.
        /// </summary>
        int _currentPointIndex;
        /// <summary>
        /// Width of the visible time window, in the units of TraceEvent.Time.
        /// </summary>
        int _recordTime = 1000000;
        (SKPoint, double, bool)[] _currentPositions;
        int _positionIndex;
        /// <summary>
        /// Holds positions that have not yet been stored. Only one pair fits, and AddPoint empties
        /// it at the end of every SetValue call.
        /// </summary>
        int[,] _positions = new int[1, 2];

        /// <summary>
        /// Hold half of a position until its other coordinate arrives.
        /// </summary>
        int? _x;
        int? _y;
        bool _gate;
        /// <summary>
        /// Stays 0 until the first OnSizeChanged, so any earlier points are stored at the centre.
        /// </summary>
        float _scale;

        public event PropertyChangedEventHandler PropertyChanged;

        public TrajectoryCanvas()
        {
            _skElement = new SKElement() { Height = 200, Width = 500 };
            _skElement.PaintSurface += OnPaintSurface;
            _skElement.MouseWheel += OnMouseWheel;
            _skElement.MouseDown += OnMouseDown;
            _skElement.MouseUp += OnMouseUp;
            _skElement.MouseMove += OnMouseMove;
            Children.Add(_skElement);
            SizeChanged += OnSizeChanged;
            for (int i = 0; i < _lineColors; i++)
            {
                // Alpha drops from 200 at index 0 to 20 at index 9, so paint[0] is the most
                // opaque.
                _paintMark[i] = new SKPaint
                {
                    Color = SKColors.Red.WithAlpha((byte)(200 - 20 * i)),
                    IsStroke = true,
                    StrokeWidth = 2,
                    IsAntialias = true
                };
                _paintJump[i] = new SKPaint
                {
                    Color = SKColors.Green.WithAlpha((byte)(200 - 20 * i)),
                    IsStroke = true,
                    StrokeWidth = 2,
                    IsAntialias = true
                };
            }

            // Every slot starts with time 0, and the paint scan treats time 0 as an empty slot.
            _currentPositions = new(SKPoint, double, bool)[_bufferSize];
        }

        /// <summary>
        /// Stores a new point in the ring buffer whenever a complete X/Y pair has arrived.
        /// </summary>
        public void SetValue(TraceEvent traceEvent)
        {
            // Writes one entry, either the last buffered position or the mean of all buffered
            // ones, then clears the buffer.
            void AddPoint(bool onlyLast)
            {
                // With nothing buffered no point is added, so most calls leave the ring buffer
                // alone.
                if (_positionIndex == 0)
                    return;
                double x, y;
                if (onlyLast)
                {
                    x = _positions[_positionIndex - 1, 0];
                    y = _positions[_positionIndex - 1, 1];
                }
                else
                {
                    double sumX = 0;
                    double sumY = 0;
                    for (int i = 0; i < _positionIndex; i++)
                    {
                        sumX += _positions[i, 0];
                        sumY += _positions[i, 1];
                    }

                    x = sumX / _positionIndex;
                    y = sumY / _positionIndex;
                }

                // The position is normalised by _maxPosition and scaled to half the short edge. Y
                // is negated because screen Y grows downward. With _scale 150, x = 262144 lands about
                // 75 px right of centre before zoom.
                _currentPositions[_currentPointIndex] = (new SKPoint((float)x / _maxPosition * _scale, -((float)y / _maxPosition) * _scale), traceEvent.Time, _gate);

                // Wraps to 0 after slot 199999, so new points overwrite the oldest.
                _currentPointIndex = (_currentPointIndex + 1) % _bufferSize;
                _positionIndex = 0;
            }

            // A pending position is flushed under the old gate before the gate takes the new
            // value. Any nonzero value counts as gate on.
            if (traceEvent.EventType == TraceEventType.SignalValue)
            {
                AddPoint(true);
                _gate = traceEvent.Value != 0;
            }

            else if (traceEvent.EventType == TraceEventType.XOutputRequest)
                _x = -TraceBufferClient.ToSignedPosition(traceEvent.Value);
            else if (traceEvent.EventType == TraceEventType.YOutputRequest)
                _y = TraceBufferClient.ToSignedPosition(traceEvent.Value);

            // A point is stored only once both coordinates are known, and they may come in either
            // order. A second X before any Y overwrites the first X.
            if (_x != null && _y != null)
            {
                _positions[_positionIndex, 0] = _x.Value;
                _positions[_positionIndex++, 1] = _y.Value;
                _x = null;
                _y = null;
            }

            if (_positionIndex < 0)
                return;

            AddPoint(false);
        }

        /// <summary>
        /// With a 400×300 size, _scale becomes 150, so a normalised position of 1 lands 150 units
        /// from the centre.
        /// </summary>
        void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            _skElement.Width = e.NewSize.Width;
            _skElement.Height = e.NewSize.Height;
            _scale = (float)Math.Min(_skElement.Width, _skElement.Height) / 2;

            _pointerRadius = 3;
            // The mark and jump paints change width together.
            float strokeWidth = (_skElement.Width < 500) ? 1 : 2;

            for (int i = 0; i < _lineColors; i++)
            {
                _paintMark[i].StrokeWidth = strokeWidth;
                _paintJump[i].StrokeWidth = strokeWidth;
            }
        }

        /// <summary>
        /// Must be called after SetValue for new points to show, because SetValue does not repaint.
        /// </summary>
        public void Invalidate()
        {
            _skElement.InvalidateVisual();
        }

        /// <summary>
        /// Repaints the background, the axes, the fading trail from the time window and the pointer
        /// dot.
        /// </summary>
        void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            float width = (float)_skElement.ActualWidth;
            float height = (float)_skElement.ActualHeight;
            float size = Math.Min(width, height);
            SKPath path = null;
            float offsetX;
            float offsetY;
            // The pan offset runs from +(size·zoom − width)/2 at scroll value 0 to the negative of
            // that at 1. For example, width 500, height 300 and zoom 2 give offsets from 50 to
            // −50.
            if (ScrollBarEnabledX)
                offsetX = (float)((-width + size * _zoom) * (0.5 - ScrollBarValueX));
            else
                offsetX = 0;
            if (ScrollBarEnabledY)
                offsetY = (float)((-height + size * _zoom) * (0.5 - ScrollBarValueY));
            else
                offsetY = 0;

            float centerX = (float)(_skElement.ActualWidth / 2);
            float centerY = (float)(_skElement.ActualHeight / 2);
            var canvas = e.Surface.Canvas;

            // Maps content coordinates to screen coordinates by zoom, then the pan offset, then
            // the centre.
            SKPoint TransformPoint(SKPoint point)
            {
                return new SKPoint(offsetX + _zoom * point.X + centerX, offsetY + _zoom * point.Y + centerY);
            }

            float uiScaleFactor = 1;
            // Without a visual source the main window is used, and without either the scale stays
            // 1.
            var source = PresentationSource.FromVisual(this) ?? PresentationSource.FromVisual(Application.Current.MainWindow);
            if (source != null)
                uiScaleFactor = (float)source.CompositionTarget.TransformToDevice.M11;
            // Scales by the DPI factor (for example M11 = 1.5 at 144 DPI) so that the code below
            // can draw in device-independent units on a device-pixel surface.
            canvas.Scale(uiScaleFactor);
            canvas.Clear(SKColor.Parse("222"));
            // The lighter square covers the ±size/2 content area at the current zoom and pan.
            var rectBgStart = TransformPoint(new SKPoint(-0.5f * size, -0.5f * size));
            using var backgroundPaint = new SKPaint() { Color = SKColor.Parse("444"), Style = SKPaintStyle.Fill };
            canvas.DrawRect(rectBgStart.X, rectBgStart.Y, size * _zoom, size * _zoom, backgroundPaint);
            // The axes pass through the panned content origin.
            canvas.DrawLine(0, offsetY + height / 2, width, offsetY + height / 2, _gridPaint);
            canvas.DrawLine(offsetX + width / 2, 0, offsetX + width / 2, height, _gridPaint);

            // The newest written entry, at the end of the buffer once the write index has wrapped.
            // The scan below walks backwards from it and counts entries newer than newest time
            // minus _recordTime.
            int lastIndex = (_currentPointIndex + _bufferSize - 1) % _bufferSize;
            double minTime = _currentPositions[lastIndex].Item2 - _recordTime;
            int pointCount = 0;
            // The scan also stops at a time-0 slot, so a buffer that has not filled yet is not
            // read past its written part.
            for (int i = 0; i < _bufferSize; i++)
            {
                int index = lastIndex - i;
                if (index < 0)
                    index += _bufferSize;

                double time = _currentPositions[index].Item2;
                if (time <= minTime || time == 0)
                    break;
                pointCount++;
            }

            // This return also protects the modulo by chunkSize below, which is 0 when pointCount
            // is 0.
            if (pointCount == 0)
                return;

            // Draws the current path, if asked, with the paint for the chunk it belongs to, then
            // starts a new path at start. On the first call path is still null, so nothing is
            // drawn.
            void AddPath(SKPoint start, int colorIndexLastPath, SKPaint[] paint, bool drawPath)
            {
                if (path != null && drawPath)
                {
                    canvas.DrawPath(path, paint[colorIndexLastPath - 1]);
                }
                path?.Dispose();
                path = new SKPath();
                path.MoveTo(start);
            }

            bool lastGate = false;
            // The loop below walks forward pointCount entries from here and wraps past the end of
            // the buffer.
            int startIndex = lastIndex - pointCount;
            if (startIndex < 0)
                startIndex += _bufferSize;

            // chunkSize is rounded up so floor(i / chunkSize) never exceeds _lineColors - 1. The
            // colour index then stays between 1 and 10, and paint[index - 1] stays in range. For
            // example, pointCount 25 gives chunkSize 3, and i = 24 gives index 10 - 8 = 2.
            int chunkSize = (int)Math.Ceiling(pointCount / (double)(_lineColors));
            for (int i = 0; i < pointCount; i++)
            {
                int index = startIndex + i;
                if (index >= _bufferSize)
                    index -= _bufferSize;
                var (pos, time, gateOn) = _currentPositions[index];
                var screenPosition = TransformPoint(pos);
                // When the gate changes, the current path is closed with the paint for its own
                // gate. A path with the gate off is drawn only when OnlyLaser is false.
                if (lastGate != gateOn && i != 0)
                {
                    // The new path starts at the last point of the old one, so the line stays
                    // connected across the gate change.
                    var lastPoint = path?.Points.LastOrDefault() ?? screenPosition;
                    AddPath(lastPoint, _lineColors - (int)Math.Floor(i / (double)chunkSize), lastGate ? _paintMark : _paintJump, lastGate | !OnlyLaser);
                }

                lastGate = gateOn;
                // Skipped on the first pass, because the path is created just below when i is 0.
                path?.LineTo(screenPosition);

                // Starting a new path every chunkSize points splits the window into _lineColors
                // chunks. Later chunks get a lower index and so a more opaque paint.
                if (i % chunkSize == 0)
                {
                    AddPath(screenPosition, _lineColors - (int)Math.Floor(i / (double)chunkSize), gateOn ? _paintMark : _paintJump, gateOn | !OnlyLaser);
                }
            }

            // The last and newest path uses index 0, the most opaque paint.
            if (path != null && lastGate | !OnlyLaser)
            {
                canvas.DrawPath(path, lastGate ? _paintMark[0] : _paintJump[0]);
            }
            path?.Dispose();

            // The dot marks the newest entry and is drawn even when OnlyLaser hides the trail.
            var (pointerPosition, _, pointerGateOn) = _currentPositions[lastIndex];
            var pointerScreenPosition = TransformPoint(pointerPosition);

            canvas.DrawCircle(pointerScreenPosition, _pointerRadius, pointerGateOn ? _paintPointMark : _paintPointJump);
        }

        /// <summary>
        /// Zooms by a factor of 1.2 per wheel event and moves the pan so that the content under the
        /// mouse stays in place.
        /// </summary>
        void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            float oldZoom = _zoom;
            if (e.Delta > 0)
            {
                _zoom *= 1.2f;
            }
            else
            {
                _zoom /= 1.2f;
            }

            _zoom = Math.Max(1, _zoom);

            double minEdge = Math.Min(_skElement.ActualWidth, _skElement.ActualHeight);

            // The visible fraction of the content along each axis. A 500×300 element gives 1.67 in
            // X at zoom 1, so no scroll bar, and 0.83 at zoom 2, which turns the scroll bar on.
            ViewPortSizeX = _skElement.ActualWidth / minEdge / _zoom;
            ViewPortSizeY = _skElement.ActualHeight / minEdge / _zoom;
            ScrollBarEnabledX = ViewPortSizeX < 1;
            ScrollBarEnabledY = ViewPortSizeY < 1;

            Point mousePosition = Mouse.GetPosition(_skElement);

            // The check skips the axis where the denominator below, −width + minEdge·zoom, is
            // zero. That happens exactly when ViewPortSizeX is 1.
            if (ViewPortSizeX != 1)
            {
                float centerX = (float)(_skElement.ActualWidth / 2);
                double offsetX;
                if (ScrollBarEnabledX)
                    offsetX = (-_skElement.ActualWidth + minEdge * oldZoom) * (0.5 - ScrollBarValueX);
                else
                    offsetX = 0;
                // Content coordinate under the mouse at the old zoom, which is then placed back
                // under the mouse at the new zoom.
                double contentX = (mousePosition.X - offsetX - centerX) / oldZoom;
                double newOffsetX = mousePosition.X - (contentX * _zoom + centerX);
                ScrollBarValueX = 0.5 - (newOffsetX / (-_skElement.ActualWidth + minEdge * _zoom));
            }

            if (ViewPortSizeY != 1)
            {
                float centerY = (float)(_skElement.ActualHeight / 2);
                double offsetY;
                if (ScrollBarEnabledY)
                    offsetY = (-_skElement.ActualHeight + minEdge * oldZoom) * (0.5 - ScrollBarValueY);
                else
                    offsetY = 0;
                double contentY = (mousePosition.Y - offsetY - centerY) / oldZoom;
                double newOffsetY = mousePosition.Y - (contentY * _zoom + centerY);
                ScrollBarValueY = 0.5 - (newOffsetY / (-_skElement.ActualHeight + minEdge * _zoom));
            }

            _skElement.InvalidateVisual();
        }

        /// <summary>
        /// Any button records a start point, but OnMouseMove drops the drag unless the middle
        /// button is held.
        /// </summary>
        void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
                _skElement.Cursor = Cursors.SizeAll;

            _lastDrag = Mouse.GetPosition(_skElement);
        }

        void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                _skElement.Cursor = null;
                _lastDrag = null;
            }
        }

        /// <summary>
        /// Pans by adding the mouse delta to the current pixel offset and turning the result back
        /// into scroll values. The setters clamp these to 0..1, so panning stops at the content
        /// edges.
        /// </summary>
        void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_lastDrag == null)
                return;

            if (e.MiddleButton != MouseButtonState.Pressed)
            {
                _skElement.Cursor = null;
                _lastDrag = null;

                return;
            }

            Point position = Mouse.GetPosition(_skElement);

            double minEdge = Math.Min(_skElement.ActualWidth, _skElement.ActualHeight);
            double offsetX = (-_skElement.ActualWidth + minEdge * _zoom) * (0.5 - ScrollBarValueX);
            double offsetY = (-_skElement.ActualHeight + minEdge * _zoom) * (0.5 - ScrollBarValueY);
            double diffX = (position.X - _lastDrag.Value.X);
            double diffY = (position.Y - _lastDrag.Value.Y);

            if (ViewPortSizeX != 1)
            {
                // Uses the same offset formula as OnPaintSurface, solved for the scroll value. The
                // ViewPortSize check again guards against dividing by zero.
                ScrollBarValueX = 0.5 - ((offsetX + diffX) / (-_skElement.ActualWidth + minEdge * _zoom));
            }

            if (ViewPortSizeY != 1)
            {
                ScrollBarValueY = 0.5 - ((offsetY + diffY) / (-_skElement.ActualHeight + minEdge * _zoom));
            }

            _lastDrag = position;
        }

        /// <summary>
        /// CallerMemberName fills in the name of the calling property.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool ScrollBarEnabledX
        {
            get => _scrollBarEnabledX;
            set
            {
                _scrollBarEnabledX = value;
                RaisePropertyChanged();
            }
        }

        public bool ScrollBarEnabledY
        {
            get => _scrollBarEnabledY;
            set
            {
                _scrollBarEnabledY = value;
                RaisePropertyChanged();
            }
        }



        public double ScrollBarValueX
        {
            get => _scrollBarValueX;
            set
            {
                // Clamps the value to 0..1, notifies listeners and repaints, so every pan or zoom
                // change shows at once.
                _scrollBarValueX = Math.Max(0, Math.Min(1, value));
                RaisePropertyChanged();
                _skElement.InvalidateVisual();
            }
        }

        public double ScrollBarValueY
        {
            get => _scrollBarValueY;
            set
            {
                _scrollBarValueY = Math.Max(0, Math.Min(1, value));
                RaisePropertyChanged();
                _skElement.InvalidateVisual();
            }
        }

        /// <summary>
        /// Values below 1 mean that only part of the content is visible along this axis.
        /// </summary>
        public double ViewPortSizeX
        {
            get => _viewPortSizeX;
            set
            {
                _viewPortSizeX = value;
                RaisePropertyChanged();
            }
        }

        public double ViewPortSizeY
        {
            get => _viewPortSizeY;
            set
            {
                _viewPortSizeY = value;
                RaisePropertyChanged();
            }
        }

        public double ElementWidth => _skElement.ActualWidth;
        public double ElementHeight => _skElement.ActualHeight;
        /// <summary>
        /// When true, trail segments collected with the gate off are not drawn.
        /// </summary>
        public bool OnlyLaser { get; set; }
    }
}
