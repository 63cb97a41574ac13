/*
 * Data-contract enum whose two members, Running and Paused, serialize by name.
 */
using System.Runtime.Serialization;

namespace TelvoVan.VaCodeInspections.IPC.Messages
{
  [DataContract]
  public enum PWQueueRunState
  {
    [EnumMember] Running,
    [EnumMember] Paused,
  }
}
