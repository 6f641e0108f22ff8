// Stand-in for the laser card's client library, which is the card maker's and can't be had
// here, and for the card it talks to: it connects to nothing, and simulates the card's trace
// buffer from the wall-clock time.
using System;
using System.Collections.Generic;
using System.Net;
using OBNELIN.SPICE3.TraceBuffer;

namespace OBNELIN.SPICE3.ClientLib
{
	/// <summary>
	/// Reads the card's trace buffer.
	/// </summary>
	public class TraceBufferClient
	{
		/// <summary>
		/// Trace time in microseconds between two beam positions.
		/// </summary>
		const int _stepTime = 100;
		const int _markSteps = 2000;
		const int _jumpSteps = 500;
		const int _portSteps = 1000;
		const double _fullScale = 524287;
		const double _radius = 0.3;

		// The beam marks a circle around each of these centres in turn, then jumps to the next.
		static readonly double[] _centerX = { -0.5, 0.5, 0.5, -0.5 };
		static readonly double[] _centerY = { 0.5, 0.5, -0.5, -0.5 };

		// The simulated card's clock runs on across clients, as trace time on a card does.
		static readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
		long _step;

		/// <summary>
		/// Throws when the address is empty or not an IP address.
		/// </summary>
		public TraceBufferClient(string address)
		{
			IPAddress.Parse(address);
			_step = CurrentStep();
		}

		/// <summary>
		/// One direction per pin group of the port; every second group is an output.
		/// </summary>
		public IODirection[] GetDirections(IOPort port)
		{
			IODirection[] directions = new IODirection[PortConfig.GetPinCount(port) / PortConfig.GetPinsPerGroup(port)];
			for (int g = 1; g < directions.Length; g += 2)
			{
				directions[g] = IODirection.Output;
			}

			return directions;
		}

		/// <summary>
		/// The events written since the last read: an X/Y pair every 100 microseconds, a
		/// SignalValue of 1 where marking starts and 0 where it ends, and every 100 milliseconds
		/// a new value for every port.
		/// </summary>
		public List<TraceEvent> ReadEvents()
		{
			List<TraceEvent> events = new List<TraceEvent>();
			long lastStep = CurrentStep();
			for (; _step < lastStep; ++_step)
			{
				long time = (_step + 1) * _stepTime;
				long phase = _step % (_markSteps + _jumpSteps);
				int shape = (int)(_step / (_markSteps + _jumpSteps) % _centerX.Length);
				int next = (shape + 1) % _centerX.Length;

				double x, y;
				if (phase < _markSteps)
				{
					if (phase == 0)
					{
						events.Add(new TraceEvent(TraceEventType.SignalValue, time, 1));
					}

					double angle = 2 * Math.PI * phase / _markSteps;
					x = _centerX[shape] + _radius * Math.Cos(angle);
					y = _centerY[shape] + _radius * Math.Sin(angle);
				}
				else
				{
					if (phase == _markSteps)
					{
						events.Add(new TraceEvent(TraceEventType.SignalValue, time, 0));
					}

					// From the start of this circle to the start of the next.
					double part = (phase - _markSteps) / (double)_jumpSteps;
					x = _centerX[shape] + _radius + part * (_centerX[next] - _centerX[shape]);
					y = _centerY[shape] + part * (_centerY[next] - _centerY[shape]);
				}

				events.Add(new TraceEvent(TraceEventType.XOutputRequest, time, ToPosition(x)));
				events.Add(new TraceEvent(TraceEventType.YOutputRequest, time, ToPosition(y)));

				if (_step % _portSteps == 0)
				{
					long count = _step / _portSteps;
					// Every port event, OutPort0 to OutUniPort1; Port_D and Port_E come as byte
					// pairs, OutPort3L to OutPort4H.
					for (TraceEventType type = TraceEventType.OutPort0; type <= TraceEventType.OutUniPort1; ++type)
					{
						int i = type - TraceEventType.OutPort0;
						int mask = type >= TraceEventType.OutPort3L && type <= TraceEventType.OutPort4H ? 0xFF : 0xFFFFFF;
						events.Add(new TraceEvent(type, time, (int)(count * (2 * i + 1)) & mask));
					}
				}
			}

			return events;
		}

		static long CurrentStep()
		{
			return _clock.Elapsed.Ticks / TimeSpan.TicksPerMicrosecond / _stepTime;
		}

		/// <summary>
		/// Encodes a position between -1 and 1 of full scale as a 20-bit two's-complement value.
		/// </summary>
		static int ToPosition(double position)
		{
			return (int)Math.Round(position * _fullScale) & 0xFFFFF;
		}

		/// <summary>
		/// A beam position is a 20-bit two's-complement value: 0xFFFFF gives -1, 0x7FFFF full
		/// scale.
		/// </summary>
		public static int ToSignedPosition(int value)
		{
			return (value << 12) >> 12;
		}
	}
}
