// Replaces helpers of the platform's utility library (JetBrains.Util, JetBrains.Common.Util) that the files call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JetBrains.Util
{
  public static class StringUtil
  {
    private const string Letters = "abcdefghijklmnopqrstuvwxyz";

    public static bool IsEmpty(string value) => string.IsNullOrEmpty(value);

    public static bool IsNullOrWhitespace(string value) => string.IsNullOrWhiteSpace(value);

    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    /// <summary>
    /// The prefix followed by eight random lower-case letters.
    /// </summary>
    public static string GenerateRandomName(string prefix = "")
    {
      var builder = new StringBuilder(prefix);
      for (var i = 0; i < 8; i++)
        builder.Append(Letters[Random.Shared.Next(Letters.Length)]);
      return builder.ToString();
    }
  }

  public static class CollectionUtil
  {
    public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();

    public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
  }
}

namespace JetBrains.Common.Util
{
  public static class Empty
  {
    public static Action<T> Action<T>() => _ => { };

    public static T[] Array<T>() => System.Array.Empty<T>();

    public static IEnumerable<T> Enumerable<T>() => System.Array.Empty<T>();
  }

  public static class ValidFilenameHelper
  {
    /// <summary>
    /// Replaces each character that no file name may hold with '_'.
    /// </summary>
    public static string BuildValidFileName(string name)
    {
      var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
      var builder = new StringBuilder(name.Length);
      foreach (var c in name)
        builder.Append(invalid.Contains(c) ? '_' : c);
      return builder.ToString();
    }
  }

  /// <summary>
  /// Lets a long job be asked to stop; the null controller never asks.
  /// </summary>
  public interface IExecutionController
  {
    bool IsCancelled { get; }
  }

  public sealed class NullExecutionController : IExecutionController
  {
    public static readonly NullExecutionController Instance = new NullExecutionController();

    public bool IsCancelled => false;
  }
}
