/*
 * Opaque 56-byte value type whose contents C# code cannot read.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace vaIPCnet
{
	[StructLayout(LayoutKind.Sequential, Size = 56)]
	[NativeCppClass]
	internal struct ConnectionState
	{
		private long storage;
	}
}
