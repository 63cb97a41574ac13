/*
 * Opaque 24-byte value type; its bytes are reserved for native-side state.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace vaIPCnet
{
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	[NativeCppClass]
	internal struct ChannelState
	{
		private long storage;
	}
}
