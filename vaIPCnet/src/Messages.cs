using System.Runtime.Serialization;

namespace vaIPCnet
{
	/// <summary>
	/// Base of every request. The route of a message is (class, method): class is the name of the
	/// class the message type is nested in, method is the message type's own name, e.g.
	/// IPC.Messages.FileParser.Parse goes to ("FileParser", "Parse").
	/// </summary>
	[DataContract]
	public class InvokeMessage
	{
	}

	/// <summary>
	/// Base of every reply; a handler that returns nothing gives the caller a null reply.
	/// </summary>
	[DataContract]
	public class Reply
	{
	}

	/// <summary>
	/// Names one object that a server holds for its client (e.g. a parser made by a Constructor
	/// request); later requests carry it back.
	/// </summary>
	[DataContract]
	public class Instance
	{
		[DataMember]
		public long id;
	}

	[DataContract]
	public class ConstructorReply : Reply
	{
		[DataMember]
		public Instance instance;
	}

	[DataContract]
	public class CheckInstanceReply : Reply
	{
		[DataMember]
		public bool ok;
	}
}
