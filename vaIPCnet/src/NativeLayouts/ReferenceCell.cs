/*
 * Opaque 16-byte value type; the Size attribute reserves eight bytes beyond its long field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace vaIPCnet.NativeLayouts
{
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	[NativeCppClass]
	internal struct ReferenceCell
	{
		private long storage;
	}
}
