/*
 * Service message named "ready", with no payload, sent by AnyNetProcessCommand once profiling is
 * ready.
 */
using System.Runtime.Serialization;
using JetBrains.CommandLine.Interop.ServiceMessages;


namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
  [ServiceMessage("ready")]
  [DataContract(Name = "ReadyServiceMessage", Namespace = "JetBrains.dotMemory")]
  public sealed class ReadyServiceMessage : AbstractServiceMessage
  {
  }
}
