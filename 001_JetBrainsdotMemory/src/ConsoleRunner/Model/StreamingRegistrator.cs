/*
 * Registers in an Armature builder the read-only streaming storage and two GC event references
 * bound to a lifetime. Each reference is created from the streaming broadcaster. When asked for an
 * entity, it makes a new event list and subscribes it to the broadcaster's records of its own
 * kind. Starts and ends share one reference type and differ only by the record kind they keep.
 */
using System;
using Armature;
using Armature.Core;
using JetBrains.Annotations;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.dotMemory.Core.Foundation;
using JetBrains.dotMemory.Model.Interface.Raw;
using JetBrains.dotMemory.Model.Interface.Realtime;
using JetBrains.Lifetimes;

namespace JetBrains.dotMemory.Model
{
  /// <summary>
  /// Registers the session's access to its streaming storage: the storage itself, which the
  /// broadcaster reads, and the GC entities filled from what it reads.
  /// </summary>
  public static class StreamingRegistrator
  {
    public static void RegisterDal([NotNull] Builder builder, [NotNull] IReadonlyMemoryMappedStorage storage, Lifetime lifetime)
    {
      // Both arguments are checked before any registration, so a bad call registers nothing.
      if (builder == null)
        throw new ArgumentNullException(nameof(builder));
      if (storage == null)
        throw new ArgumentNullException(nameof(storage));

      builder.Treat<IReadonlyMemoryMappedStorage>().AsInstance(storage);
      builder.Treat<IEntityRef<RawGcStarts>>().
        AsCreatedWith((IStreamingBroadcaster broadcaster) => new GcEventsRef<RawGcStarts>(broadcaster, StreamingRecordKind.GcStart)).
        AsSingleton(lifetime);
      builder.Treat<IEntityRef<RawGcEnds>>().
        AsCreatedWith((IStreamingBroadcaster broadcaster) => new GcEventsRef<RawGcEnds>(broadcaster, StreamingRecordKind.GcEnd)).
        AsSingleton(lifetime);
    }

    private sealed class GcEventsRef<T> : IEntityRef<T> where T : RawGcEvents, new()
    {
      private readonly IStreamingBroadcaster myBroadcaster;
      private readonly StreamingRecordKind myKind;

      public GcEventsRef(IStreamingBroadcaster broadcaster, StreamingRecordKind kind)
      {
        myBroadcaster = broadcaster;
        myKind = kind;
      }

      public T GetEntitySync(Lifetime lifetime)
      {
        // Each call returns a new entity, filled only through the subscription made here until the
        // given lifetime ends.
        var entity = new T();
        myBroadcaster.Records.Advise(lifetime, record =>
        {
          if (record.Kind == myKind)
            entity.Add(record.Time);
        });
        return entity;
      }
    }
  }
}
