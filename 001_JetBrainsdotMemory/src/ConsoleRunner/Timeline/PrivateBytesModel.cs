using System;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.dotMemory.Model.Interface.Realtime;
using JetBrains.dotMemory.Model.Interface.Timeline;
using JetBrains.Lifetimes;

namespace JetBrains.dotMemory.Model.Interface.Timeline
{
  public interface IPrivateBytesModel
  {
    /// <summary>
    /// The profiled process's private bytes by the latest sample; 0 before the first one.
    /// </summary>
    [NotNull] IDataProvider<long> PrivateBytes { get; }
  }
}

namespace JetBrains.dotMemory.Model.Timeline
{
  /// <summary>
  /// Follows the private-bytes samples that the broadcaster hands on, until the lifetime ends.
  /// </summary>
  public sealed class PrivateBytesModel : IPrivateBytesModel
  {
    private readonly DataProperty<long> myPrivateBytes = new DataProperty<long>(0);

    public PrivateBytesModel(Lifetime lifetime, [NotNull] IStreamingBroadcaster broadcaster)
    {
      if (broadcaster == null)
        throw new ArgumentNullException(nameof(broadcaster));
      broadcaster.Records.Advise(lifetime, record =>
      {
        if (record.Kind == StreamingRecordKind.PrivateBytes)
          myPrivateBytes.Value = record.Value;
      });
    }

    public IDataProvider<long> PrivateBytes => myPrivateBytes;
  }
}
