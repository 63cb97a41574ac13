using System;

namespace vaIPCnet
{
	/// <summary>
	/// Names the server that serves the messages nested in a class, where several classes share
	/// one server (e.g. SourceManager and FileParser). Without it the server name is the class
	/// name (e.g. PWServer).
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class IpcServerAttribute : Attribute
	{
		public readonly string name;

		public IpcServerAttribute(string name)
		{
			this.name = name;
		}
	}
}
