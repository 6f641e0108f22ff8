// Stand-in for the laser card's client library, which is the card maker's and can't be had
// here, and for the card it talks to.
namespace OBNELIN.SPICE3.ClientLib
{
	/// <summary>
	/// Reads the card's trace buffer.
	/// </summary>
	public class TraceBufferClient
	{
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
