/*
 * Opaque 56-byte value type, the same size as ConnectionState.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace vaIPCnet
{
	[StructLayout(LayoutKind.Sequential, Size = 56)]
	[NativeCppClass]
	internal struct SessionState
	{
		private long storage;
	}
}
