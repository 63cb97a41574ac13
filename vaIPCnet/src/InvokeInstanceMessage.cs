/*
 * Extends InvokeMessage with an instance field that DataContract serialization includes.
 */
using System.Runtime.Serialization;

namespace vaIPCnet
{
	[DataContract]
	public class InvokeInstanceMessage : InvokeMessage
	{
		[DataMember]
		public Instance instance;
	}
}
