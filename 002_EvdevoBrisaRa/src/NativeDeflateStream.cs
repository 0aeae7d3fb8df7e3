/*
 * Matches zlib's z_stream field names and order; reordering fields breaks that correspondence.
 */
namespace Evdevo.BrisaRa
{
	public struct NativeDeflateStream
	{
		public unsafe byte* next_in;

		public uint avail_in;

		public uint total_in;

		public unsafe byte* next_out;

		public uint avail_out;

		public uint total_out;

		public unsafe byte* msg;

		public nint state;

		public nint zalloc;

		public nint zfree;

		public nint opaque;

		public int data_type;

		public uint adler;

		public uint reserved;
	}
}
