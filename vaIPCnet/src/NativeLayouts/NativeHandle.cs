/*
 * Opaque 8-byte value type whose single long field fills its whole size.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace vaIPCnet.NativeLayouts
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct NativeHandle
	{
		private long storage;
	}
}
