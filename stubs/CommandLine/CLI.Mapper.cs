// Replaces the command-line mapper's public surface (JetBrains.Util.CommandLineMapper: CLI, parser, mapper, formatters, exceptions).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.Util.CommandLineMapper.Attributes;
using JetBrains.Util.CommandLineMapper.Context;
using JetBrains.Util.CommandLineMapper.Impl;

namespace JetBrains.Util.CommandLineMapper
{
  public static partial class CLI
  {
    /// <summary>
    /// The current folder when the program started; relative paths on the command line are taken against it.
    /// </summary>
    public static readonly FileSystemPath StartupDirectory = FileSystemPath.Parse(Environment.CurrentDirectory);

    public static class Parser
    {
      /// <summary>
      /// Splits a whole command line (as Environment.CommandLine gives it); its first token, the program, is skipped.
      /// </summary>
      public static ICommandLineParser Universal(string commandLine, Action<ParserContext> configure)
      {
        var context = new ParserContext();
        configure?.Invoke(context);
        return new UniversalParser(CommandLineTokenizer.Split(commandLine), context.IsTreatUndefinedKeyAsIs);
      }
    }

    public static class Mapper
    {
      public static ICommandLineMapper<T> Custom<T>(IOptionMarkers markers, Action<MapperContext> configure) where T : class
      {
        var context = new MapperContext();
        configure?.Invoke(context);
        return new CommandLineMapper<T>(markers, context);
      }
    }

    /// <summary>
    /// The name in the [CommandDefinition] of the options' type.
    /// </summary>
    public static string GetCommandName(object commandOptions)
    {
      if (commandOptions == null)
        throw new ArgumentNullException(nameof(commandOptions));
      var definition = commandOptions.GetType().GetCustomAttribute<CommandDefinitionAttribute>();
      if (definition == null)
        throw new ArgumentException($"{commandOptions.GetType().Name} is not a command", nameof(commandOptions));
      return definition.Name;
    }
  }

  /// <summary>
  /// How keys are written: `--name`, `-n`, `--name=value`.
  /// </summary>
  public interface IOptionMarkers
  {
    string LongKeyPrefix { get; }
    string ShortKeyPrefix { get; }
    char ValueSeparator { get; }
  }

  public interface ICommandLineParser : IOptionMarkers
  {
    /// <summary>
    /// The tokens after the program.
    /// </summary>
    IReadOnlyList<string> Arguments { get; }

    /// <summary>
    /// A key no option defines is taken as a plain argument instead of an error.
    /// </summary>
    bool TreatUndefinedKeyAsIs { get; }
  }

  public interface ICommandLineMapper<out T>
  {
    IHelpGenerator HelpGenerator { get; }

    T Map(ICommandLineParser parser);

    /// <summary>
    /// When help is asked for (`--help`, `-h`, `help [command]` as the options type allows), passes
    /// its text to onHelp and returns null.
    /// </summary>
    T Map(ICommandLineParser parser, Action<string> onHelp);
  }

  public interface IHelpGenerator
  {
    IOptionFormatter OptionFormatter { get; }
    IExampleFormatter ExampleFormatter { get; }
    string GenerateHelp();
  }

  public interface IOptionFormatter
  {
    /// <summary>
    /// The key of the option the member chain reaches, for example "--trigger-max-snapshots".
    /// </summary>
    string FormatName<TOptions, TValue>(Expression<Func<TOptions, TValue>> member);

    /// <summary>
    /// As FormatName, but null when that option is not offered on this system.
    /// </summary>
    string TryFormatName<TOptions, TValue>(Expression<Func<TOptions, TValue>> member);
  }

  [Flags]
  public enum ExampleFormatFlags
  {
    None = 0,
    /// <summary>Leave out the options that keep their default values.</summary>
    Reductive = 1,
    /// <summary>Quote string values so each stays one argument.</summary>
    NoSplitStringValues = 2
  }

  public interface IExampleFormatter
  {
    /// <summary>
    /// The command line (program, command, arguments) that maps back to these options.
    /// </summary>
    string Format(object options, ExampleFormatFlags flags);
  }

  /// <summary>
  /// Options built in code with a description, shown in help where all its filters hold.
  /// </summary>
  public sealed class UsageExample
  {
    public UsageExample(object options, string description, params OptionFilterAttribute[] filters)
    {
      Options = options ?? throw new ArgumentNullException(nameof(options));
      Description = description;
      Filters = filters ?? Array.Empty<OptionFilterAttribute>();
    }

    public object Options { get; }
    public string Description { get; }
    public IReadOnlyList<OptionFilterAttribute> Filters { get; }
  }

  public class CommandLineException : Exception
  {
    public CommandLineException(string message, Exception innerException = null) : base(message, innerException)
    {
    }
  }

  public sealed class CommandMissingException : CommandLineException
  {
    public CommandMissingException(string message) : base(message)
    {
    }
  }
}

namespace JetBrains.Util.CommandLineMapper.Context
{
  public sealed class ParserContext
  {
    internal bool IsTreatUndefinedKeyAsIs;

    public ParserContext TreatUndefinedKeyAsIs()
    {
      IsTreatUndefinedKeyAsIs = true;
      return this;
    }
  }

  public sealed class MapperContext
  {
    internal int HelpLineWidth = 32;
    internal bool IsIgnoreExcessiveArguments;

    /// <summary>
    /// The help's first column (keys, commands) is this wide.
    /// </summary>
    public MapperContext BuildHelp(int lineWidth)
    {
      HelpLineWidth = lineWidth;
      return this;
    }

    /// <summary>
    /// Plain arguments that no option takes are dropped instead of failing.
    /// </summary>
    public MapperContext IgnoreExcessiveArguments()
    {
      IsIgnoreExcessiveArguments = true;
      return this;
    }
  }
}
