/*
 * Defines a two-way service-message channel. Send pushes outgoing messages, and BeginReceive
 * starts intake. Each incoming request kind (stop, save confirmation, snapshot, GC, allocation
 * toggles, marks) arrives through its own event, wrapped in Event<T>.
 */
namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.CommandLine.Interop.ServiceMessages;

  public interface IMessagingService
  {
    void Send([NotNull] AbstractServiceMessage serviceMessage);

    void BeginReceive();

    event Action<Event<DisconnectServiceMessage>> OnStop;
    event Action<Event<ConfirmSaveServiceMessage>> OnConfirmSave;
    event Action<Event<GetSnapshotServiceMessage>> OnGetSnapshot;
    event Action<Event<ForceGcServiceMessage>> OnForceGc;
    event Action<Event<EnableAllocationsServiceMessage>> OnEnableAllocations;
    event Action<Event<DisableAllocationsServiceMessage>> OnDisableAllocations;
    event Action<Event<AddMarkServiceMessage>> OnAddMark;
  }
}
