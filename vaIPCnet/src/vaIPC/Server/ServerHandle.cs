/*
 * Opaque 8-byte value type fully covered by its single long field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace vaIPC.Server
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct ServerHandle
	{
		private long storage;
	}
}
