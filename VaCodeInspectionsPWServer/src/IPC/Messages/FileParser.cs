/*
 * Declares the message contracts for requests to the parser server's per-file parser instances. A
 * Constructor message creates an instance from a file path and its CompilationOptions. The
 * InvokeInstanceMessage types (Destructor, CheckInstance, Enable, Parse) then address that
 * instance. ClaimReplacementsNew, DumpAll and FormatCode derive from InvokeMessage and name no
 * instance. Where a request has a nested ReturnValue, that is the reply read for it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.IPC.Messages
{
	/// <summary>
	/// Requests to the parser server's per-file parser instances (route class "FileParser").
	/// </summary>
	[IpcServer("ClangServer")]
	public class FileParser
	{
		/// <summary>Creates a parser instance for one file; answered with vaIPCnet.ConstructorReply.</summary>
		[DataContract]
		public class Constructor : InvokeMessage
		{
			/// <summary>
			/// The file the new instance parses; Parse later sends only a ParseData, so this path
			/// stays fixed for the instance's lifetime.
			/// </summary>
			[DataMember] public string filePath;
			/// <summary>
			/// Include directories, defines, language standard and the other compile settings; a
			/// later Parse message carries none of these.
			/// </summary>
			[DataMember] public CompilationOptions compilationOptions;
		}

		[DataContract] public class Destructor : InvokeInstanceMessage { }

		/// <summary>Answered with vaIPCnet.CheckInstanceReply.</summary>
		[DataContract] public class CheckInstance : InvokeInstanceMessage { }

		[DataContract] public class Enable : InvokeInstanceMessage { [DataMember] public bool enabled; }

		[DataContract]
		public class Parse : InvokeInstanceMessage
		{
			[DataMember] public ParseData data;
			/// <summary>
			/// Fixes inside the returned results may hold a Replacements_new__token above 0, which
			/// ClaimReplacementsNew then exchanges for the replacements themselves.
			/// </summary>
			[DataContract] public class ReturnValue : Reply { [DataMember] public ParseResultsSketch results; }
		}

		[DataContract]
		public class ClaimReplacementsNew : InvokeMessage
		{
			/// <summary>
			/// The Replacements_new__token taken from a QuickFixActionSketch in an earlier Parse
			/// reply.
			/// </summary>
			[DataMember] public int token;
			[DataContract] public class ReturnValue : Reply { [DataMember] public List<ReplacementSketch> replacements; }
		}

		[DataContract] public class DumpAll : InvokeMessage { }

		[DataContract]
		public class FormatCode : InvokeMessage
		{
			/// <summary>
			/// The source text to format is sent inline rather than as a path, and the reply
			/// returns the whole reformatted text in formatted_code.
			/// </summary>
			[DataMember] public string code;
			[DataMember] public FormatStyle style;
			[DataMember] public uint column_limit, indent_width;
			[DataMember] public bool use_tabs;
			[DataContract] public class ReturnValue : Reply { [DataMember] public string formatted_code; }
		}
	}
}
