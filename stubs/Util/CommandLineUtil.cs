// Replaces the platform's command-line quoting helpers (JetBrains.Util.CommandLineUtil).
using System.Text;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class CommandLineUtil
  {
    /// <summary>
    /// Wraps the text in double quotes so a command line reads it as one argument: an inner quote
    /// gets a backslash, and backslashes before a quote or the end are doubled.
    /// </summary>
    [NotNull]
    public static string Quote([NotNull] this string text)
    {
      var builder = new StringBuilder("\"");
      var backslashes = 0;
      foreach (var c in text)
      {
        if (c == '\\')
        {
          backslashes++;
          continue;
        }

        builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
        backslashes = 0;
      }

      return builder.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Quotes only a text that is empty or holds a space or a quote.
    /// </summary>
    [NotNull]
    public static string QuoteIfNeeded([NotNull] this string text)
    {
      return text.Length == 0 || text.IndexOfAny(new[] {' ', '\t', '"'}) >= 0 ? Quote(text) : text;
    }

    [NotNull]
    public static string QuoteIfNeeded([NotNull] this FileSystemPath path)
    {
      return path.FullPath.QuoteIfNeeded();
    }
  }
}
