// Stand-in for the laser card's client library, which is the card maker's and can't be had
// here: the port layout and the trace event types that IOCanvas and TrajectoryCanvas read.
using System.Collections.Generic;

namespace OBNELIN.SPICE3
{
	public enum IOPort
	{
		Port_A,
		Port_B,
		Port_C,
		Port_D,
		Port_E,
		UniPort0,
		UniPort1,
	}

	public enum IODirection
	{
		Input,
		Output,
	}

	/// <summary>
	/// The pins of each port and how they share a direction.
	/// </summary>
	public static class PortConfig
	{
		/// <summary>
		/// The short label of each port, in the order the ports are shown.
		/// </summary>
		public static Dictionary<IOPort, string> PinPrefix { get; } = new Dictionary<IOPort, string>
		{
			{ IOPort.Port_A, "A" },
			{ IOPort.Port_B, "B" },
			{ IOPort.Port_C, "C" },
			{ IOPort.Port_D, "D" },
			{ IOPort.Port_E, "E" },
			{ IOPort.UniPort0, "U0" },
			{ IOPort.UniPort1, "U1" },
		};

		/// <summary>
		/// Port_D and Port_E have 16 pins, traced as a low and a high byte; the universal ports
		/// have 24 and the others 8.
		/// </summary>
		public static int GetPinCount(IOPort port)
		{
			switch (port)
			{
				case IOPort.Port_D:
				case IOPort.Port_E: return 16;
				case IOPort.UniPort0:
				case IOPort.UniPort1: return 24;
				default: return 8;
			}
		}

		/// <summary>
		/// The 8-pin ports set their direction per 4 pins, the others per byte.
		/// </summary>
		public static int GetPinsPerGroup(IOPort port)
		{
			return GetPinCount(port) == 8 ? 4 : 8;
		}
	}
}

namespace OBNELIN.SPICE3.TraceBuffer
{
	public enum TraceEventType
	{
		SignalValue,
		XOutputRequest,
		YOutputRequest,
		OutPort0,
		OutPort1,
		OutPort2,
		OutPort3L,
		OutPort3H,
		OutPort4L,
		OutPort4H,
		OutUniPort0,
		OutUniPort1,
	}

	/// <summary>
	/// One entry of the card's trace buffer.
	/// </summary>
	public class TraceEvent
	{
		public TraceEvent(TraceEventType eventType, long time, int value)
		{
			EventType = eventType;
			Time = time;
			Value = value;
		}

		public TraceEventType EventType { get; }

		/// <summary>
		/// Trace time in microseconds; 0 is never written.
		/// </summary>
		public long Time { get; }

		public int Value { get; }
	}
}
