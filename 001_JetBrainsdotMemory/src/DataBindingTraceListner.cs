/*
 * Trace listener that logs each complete trace line as an error and drops partial writes.
 */
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory
{
  internal class DataBindingTraceListner : System.Diagnostics.TraceListener
  {
    public override void Write(string message)
    {
    }

    public override void WriteLine(string message)
    {
      Logger.LogError(message);
    }
  }
}
