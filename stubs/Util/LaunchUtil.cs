// Replaces helpers of the platform's utility library that the launch code calls (JetBrains.Util: Pair, SplitByNewLine, OpenStreamWithWaitingOnLock, Raise).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public sealed class Pair<T1, T2>
  {
    public Pair(T1 first, T2 second)
    {
      First = first;
      Second = second;
    }

    public T1 First { get; }
    public T2 Second { get; }
  }

  public static class LaunchUtil
  {
    private static readonly string[] ourNewLines = { "\r\n", "\n", "\r" };

    /// <summary>
    /// Splits at "\r\n", "\n" and "\r" into at most maxCount parts.
    /// </summary>
    [NotNull]
    public static string[] SplitByNewLine([NotNull] this string text, int maxCount, StringSplitOptions options)
    {
      return text.Split(ourNewLines, maxCount, options);
    }

    /// <summary>
    /// Opens the file, trying again every 50 ms while another holder's lock refuses it, until the
    /// timeout passes; then the last refusal is thrown. A missing file fails at once.
    /// </summary>
    [NotNull]
    public static Stream OpenStreamWithWaitingOnLock([NotNull] this FileSystemPath path, FileMode mode, FileAccess access, FileShare share, TimeSpan timeout)
    {
      var stopwatch = Stopwatch.StartNew();
      while (true)
      {
        try
        {
          return path.OpenStream(mode, access, share);
        }
        catch (IOException e) when (!(e is FileNotFoundException || e is DirectoryNotFoundException) && stopwatch.Elapsed < timeout)
        {
          Thread.Sleep(50);
        }
      }
    }

    /// <summary>
    /// Calls the handlers, if there are any.
    /// </summary>
    public static void Raise<T>([CanBeNull] this Action<T> handler, T args)
    {
      handler?.Invoke(args);
    }
  }
}
