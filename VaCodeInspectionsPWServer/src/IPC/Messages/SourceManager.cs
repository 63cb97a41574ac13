using System.Collections.Generic;
using System.Runtime.Serialization;
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.IPC.Messages
{
	/// <summary>
	/// Requests to the parser server's source manager (route class "SourceManager", server "ClangServer",
	/// shared with FileParser so one instance serves both).
	/// </summary>
	[IpcServer("ClangServer")]
	public class SourceManager
	{
		[DataContract]
		public class Initialize : InvokeMessage
		{
			[DataMember] public string tempDir;
			[DataMember] public bool ShowDebugTabs, ConfirmEachParse;
			[DataContract] public class ReturnValue : Reply { [DataMember] public string version; }
		}

		[DataContract] public class Shutdown : InvokeMessage { }

		[DataContract] public class EnableLogging : InvokeMessage { [DataMember] public bool enable; }

		[DataContract]
		public class GetAvailableCheckers : InvokeMessage
		{
			[DataContract] public class ReturnValue : Reply { [DataMember] public List<CheckerInfo> checkers; }
		}

		[DataContract] public class ClearCaches : InvokeMessage { }
	}
}
