using System;

namespace vaIPCnet
{
	public static class Client
	{
		public static void ExitAllServerInstances()
		{
			throw new NotImplementedException();
		}

		public static void RetireServerInstance(string instance)
		{
			throw new NotImplementedException();
		}

		public static int GetServerProcessId(string instance)
		{
			throw new NotImplementedException();
		}
	}
}
