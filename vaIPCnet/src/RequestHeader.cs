/*
 * Opaque 32-byte value type whose size comes from StructLayout, not from its fields.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace vaIPCnet
{
	[StructLayout(LayoutKind.Sequential, Size = 32)]
	[NativeCppClass]
	internal struct RequestHeader
	{
		private long storage;
	}
}
