// Replaces the command-line mapper's parser and value conversion (JetBrains.Util.CommandLineMapper.Impl): splitting a command line, converting and writing values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using JetBrains.Util.CommandLineMapper.Attributes.Advanced.Naming;

namespace JetBrains.Util.CommandLineMapper.Impl
{
  internal sealed class UniversalParser : ICommandLineParser
  {
    public UniversalParser(IReadOnlyList<string> tokens, bool treatUndefinedKeyAsIs)
    {
      Arguments = tokens.Skip(1).ToArray();
      TreatUndefinedKeyAsIs = treatUndefinedKeyAsIs;
    }

    public IReadOnlyList<string> Arguments { get; }
    public bool TreatUndefinedKeyAsIs { get; }
    public string LongKeyPrefix => "--";
    public string ShortKeyPrefix => "-";
    public char ValueSeparator => '=';
  }

  /// <summary>
  /// Splits command lines by the rules Environment.CommandLine is pasted with: blanks
  /// separate, double quotes group, a backslash run before a quote is halved (an odd one escapes it);
  /// the first token (the program) is taken up to its closing quote without escapes.
  /// </summary>
  public static class CommandLineTokenizer
  {
    public static IReadOnlyList<string> Split(string commandLine)
    {
      var tokens = new List<string>();
      var i = 0;
      var text = commandLine ?? "";
      SkipBlanks(text, ref i);
      if (i < text.Length)
      {
        var program = new StringBuilder();
        var quoted = false;
        for (; i < text.Length && (quoted || !IsBlank(text[i])); i++)
        {
          if (text[i] == '"')
            quoted = !quoted;
          else
            program.Append(text[i]);
        }

        tokens.Add(program.ToString());
      }

      while (true)
      {
        SkipBlanks(text, ref i);
        if (i >= text.Length)
          return tokens;
        tokens.Add(ReadToken(text, ref i));
      }
    }

    private static string ReadToken(string text, ref int i)
    {
      var token = new StringBuilder();
      var quoted = false;
      while (i < text.Length && (quoted || !IsBlank(text[i])))
      {
        var c = text[i];
        if (c == '\\')
        {
          var backslashes = 0;
          for (; i < text.Length && text[i] == '\\'; i++)
            backslashes++;
          var beforeQuote = i < text.Length && text[i] == '"';
          token.Append('\\', beforeQuote ? backslashes / 2 : backslashes);
          if (beforeQuote && backslashes % 2 == 1)
            token.Append(text[i++]);
        }
        else if (c == '"')
        {
          // A doubled quote inside quotes is one quote.
          if (quoted && i + 1 < text.Length && text[i + 1] == '"')
          {
            token.Append('"');
            i++;
          }
          else
            quoted = !quoted;
          i++;
        }
        else
        {
          token.Append(c);
          i++;
        }
      }

      return token.ToString();
    }

    private static bool IsBlank(char c) => c == ' ' || c == '\t';

    private static void SkipBlanks(string text, ref int i)
    {
      while (i < text.Length && IsBlank(text[i]))
        i++;
    }
  }

  /// <summary>
  /// Text to option values and back.
  /// </summary>
  public static class ValueConverter
  {
    public static object Convert(string value, Type type)
    {
      type = Nullable.GetUnderlyingType(type) ?? type;
      if (type == typeof(string))
        return value;
      if (type == typeof(bool))
        return bool.Parse(value);
      if (type == typeof(TimeSpan))
        return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
      if (type == typeof(FileSystemPath))
        return FileSystemPath.Parse(Path.GetFullPath(value, CLI.StartupDirectory.FullPath));
      if (type.IsEnum)
      {
        foreach (var name in Enum.GetNames(type))
          if (string.Equals(OptionNaming.ToKebabCase(name), value, StringComparison.OrdinalIgnoreCase) ||
              string.Equals(name, value, StringComparison.OrdinalIgnoreCase))
            return Enum.Parse(type, name);
        throw new FormatException($"Expected one of: {string.Join(", ", Enum.GetNames(type).Select(OptionNaming.ToKebabCase))}");
      }

      if (typeof(IConvertible).IsAssignableFrom(type))
        return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
      var parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, new[] { typeof(string) });
      if (parse != null && type.IsAssignableFrom(parse.ReturnType))
        return Invoke(parse, value);
      throw new NotSupportedException($"Values of type {type.Name} cannot be read from the command line");
    }

    public static string Format(object value)
    {
      switch (value)
      {
        case FileSystemPath path:
          var start = CLI.StartupDirectory.FullPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
          return path.FullPath.StartsWith(start, FileSystemDefinition.PathStringComparison) ? path.FullPath.Substring(start.Length) : path.FullPath;
        case Enum e:
          return OptionNaming.ToKebabCase(e.ToString());
        case TimeSpan span:
          return span.ToString("c", CultureInfo.InvariantCulture);
        case bool b:
          return b ? "true" : "false";
        case IFormattable formattable:
          return formattable.ToString(null, CultureInfo.InvariantCulture);
        default:
          return value.ToString();
      }
    }

    /// <summary>
    /// The element type of a list-typed option (each occurrence adds one), else null.
    /// </summary>
    public static Type GetListElementType(Type type)
    {
      if (type == typeof(string) || !type.IsGenericType)
        return null;
      var definition = type.GetGenericTypeDefinition();
      return definition == typeof(IReadOnlyList<>) || definition == typeof(List<>) || definition == typeof(IList<>) ||
             definition == typeof(IEnumerable<>)
        ? type.GetGenericArguments()[0]
        : null;
    }

    public static IEnumerable<object> AsList(object value) => ((IEnumerable) value).Cast<object>();

    private static object Invoke(MethodInfo method, string value)
    {
      try
      {
        return method.Invoke(null, new object[] { value });
      }
      catch (TargetInvocationException e) when (e.InnerException != null)
      {
        throw e.InnerException;
      }
    }
  }
}
