/*
 * Timeout modes a Target can carry; Normal is value zero, so it is the default.
 */
using System.Xml.Serialization;

namespace vaIPCnet
{
	public enum TimeoutType
	{
		Normal,
		NoTimeout,
		NoTimeoutServer,
		SmallTimeout,
	};
}
