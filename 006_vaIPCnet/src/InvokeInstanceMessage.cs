using System.Runtime.Serialization;

namespace vaIPCnet
{
    /// <summary>
    /// Serialized as a data contract, so only members marked DataMember travel with the message.
    /// </summary>
    [DataContract]
    public class InvokeInstanceMessage : InvokeMessage
    {
        [DataMember]
        public Instance instance;
    };
}
