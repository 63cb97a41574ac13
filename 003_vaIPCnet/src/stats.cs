using System;

namespace vaIPCnet
{
	public static class stats
	{
		public static string GetStats()
		{
			throw new NotImplementedException();
		}
	}
}
