/*
 * Outgoing "snapshot-saved" service message. It carries the process id under "pid" and the
 * snapshot ordinal under "ordinal", and the contract marks both as required.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;
using JetBrains.CommandLine.Interop.ServiceMessages;


namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
    [DataContract(Name = "SnapshotSavedServiceMessage", Namespace = "JetBrains.dotMemory")]
    [ServiceMessage("snapshot-saved")]
    public sealed class SnapshotSavedServiceMessage : AbstractServiceMessage
    {
        /// <summary>
        /// The private parameterless constructor is only for creation by reflection during
        /// serialization. Code should use the two-argument constructor.
        /// </summary>
        [UsedImplicitly]
        private SnapshotSavedServiceMessage()
        {
        }


        public SnapshotSavedServiceMessage(int processId, int ordinal)
        {
            ProcessId = processId;
            Ordinal = ordinal;
        }

        [DataMember(Name = "pid", IsRequired = true)]
        public int ProcessId { get; private set; }


        [DataMember(Name = "ordinal", IsRequired = true)]
        public int Ordinal { get; private set; }
    }
}
