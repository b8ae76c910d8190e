using System;
using System.Buffers.Binary;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.Common.Util.DataPipes;
using JetBrains.DataFlow;
using JetBrains.dotMemory.Model.Interface.Realtime;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Model.Interface.Realtime
{
  public enum StreamingRecordKind : byte
  {
    PrivateBytes = 1,
    GcStart = 2,
    GcEnd = 3
  }

  /// <summary>
  /// One record of the streaming file: what happened, when since the core connected, and its value
  /// in bytes (0 for GC records).
  /// </summary>
  public readonly struct StreamingRecord
  {
    public StreamingRecord(StreamingRecordKind kind, TimeSpan time, long value)
    {
      Kind = kind;
      Time = time;
      Value = value;
    }

    public StreamingRecordKind Kind { get; }
    public TimeSpan Time { get; }
    public long Value { get; }
  }

  public interface IStreamingBroadcaster
  {
    /// <summary>
    /// Fires each record read from the streaming file, in the file's order, on the reading thread.
    /// </summary>
    [NotNull] ISignal<StreamingRecord> Records { get; }
  }
}

namespace JetBrains.dotMemory.Model.Realtime
{
  /// <summary>
  /// One background loop that reads the records the core appends to the streaming file, while the
  /// data provider says so, and hands them on; it ends with the lifetime.
  /// </summary>
  public sealed class StreamingBroadcaster : IStreamingBroadcaster
  {
    private const int RecordSize = 17;
    private static readonly TimeSpan ourPollPeriod = TimeSpan.FromMilliseconds(100);
    private static readonly ILogger ourLogger = Logger.GetLogger<StreamingBroadcaster>();

    private readonly Signal<StreamingRecord> myRecords = new Signal<StreamingRecord>();
    private readonly IDataProvider<bool> myIsEnabled;
    private readonly IReadonlyMemoryMappedStorage myStorage;
    private long myPosition;

    public StreamingBroadcaster([NotNull] IDataProvider<bool> isEnabled, [NotNull] IReadonlyMemoryMappedStorage storage, Lifetime lifetime)
    {
      myIsEnabled = isEnabled ?? throw new ArgumentNullException(nameof(isEnabled));
      myStorage = storage ?? throw new ArgumentNullException(nameof(storage));

      var stop = new CancellationTokenSource();
      lifetime.OnTermination(stop.Cancel);
      new Thread(() => Run(stop.Token)) { IsBackground = true, Name = "Streaming" }.Start();
    }

    public ISignal<StreamingRecord> Records => myRecords;

    private void Run(CancellationToken stop)
    {
      var buffer = new byte[RecordSize * 1024];
      while (!stop.IsCancellationRequested)
      {
        // A failed read (the storage closed under the loop) is logged and the loop goes on until
        // its lifetime ends.
        if (myIsEnabled.Value)
          ourLogger.Catch(() => ReadNew(buffer));
        stop.WaitHandle.WaitOne(ourPollPeriod);
      }
    }

    private void ReadNew(byte[] buffer)
    {
      while (true)
      {
        var whole = (myStorage.Length - myPosition) / RecordSize * RecordSize;
        if (whole == 0)
          return;
        var read = myStorage.Read(myPosition, buffer, 0, (int) Math.Min(whole, buffer.Length));
        read -= read % RecordSize;
        if (read == 0)
          return;
        for (var offset = 0; offset < read; offset += RecordSize)
        {
          var record = buffer.AsSpan(offset, RecordSize);
          myPosition += RecordSize;
          myRecords.Fire(new StreamingRecord(
            (StreamingRecordKind) record[0],
            TimeSpan.FromTicks(BinaryPrimitives.ReadInt64LittleEndian(record.Slice(1))),
            BinaryPrimitives.ReadInt64LittleEndian(record.Slice(9))));
        }
      }
    }
  }
}
