// Replaces the command-line mapper's help and formatters (JetBrains.Util.CommandLineMapper.Impl, .OptionFormatters.Help.Options): help text, option keys, example command lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.CommandLine;
using JetBrains.CommandLine.Usage;
using JetBrains.Util.CommandLineMapper.Attributes;
using JetBrains.Util.CommandLineMapper.Impl;
using JetBrains.Util.Text;

namespace JetBrains.Util.CommandLineMapper.Impl
{
  internal sealed class HelpGenerator : IHelpGenerator
  {
    private readonly Type myRootType;
    private readonly IOptionMarkers myMarkers;
    private readonly int myLineWidth;
    private readonly string myAppName;

    public HelpGenerator(Type rootType, IOptionMarkers markers, int lineWidth)
    {
      myRootType = rootType;
      myMarkers = markers;
      myLineWidth = lineWidth;
      myAppName = OptionTypes.GetAppName(rootType);
      OptionFormatter = new OptionFormatters.Help.Options.OptionFormatter(markers);
      ExampleFormatter = new OptionFormatters.Help.Options.ExampleFormatter(rootType, markers);
    }

    public IOptionFormatter OptionFormatter { get; }
    public IExampleFormatter ExampleFormatter { get; }

    /// <summary>
    /// Usage, the commands offered here, the global options, the examples and the epilog.
    /// </summary>
    public string GenerateHelp()
    {
      var rootSet = OptionSet.Of(OptionTypes.Create(myRootType));
      var text = new FormattedTextBuilder();
      var hasCommands = rootSet.CommandGroup != null;
      text.Text($"Usage: {myAppName} {(hasCommands ? "<command> " : "")}[options]");
      if (hasCommands && myRootType.IsDefined(typeof(SupportsHelpCommandAttribute)))
        text.NewLine().Text($"       {myAppName} help <command>");
      if (hasCommands)
      {
        text.Break().Text("Commands:");
        foreach (var command in OptionTypes.GetCommands(rootSet.CommandGroup))
          Row(text, command.Key, command.Value.GetCustomAttribute<CommandDefinitionAttribute>().HelpText);
      }

      Options(text, "Global options:", rootSet.Options);
      Examples(text, myRootType);
      if (hasCommands && myRootType.IsDefined(typeof(SupportsHelpKeysAttribute)))
        text.Break().Text($"Use '{myAppName} <command> --help' for the options of a command.");
      return Epilog(text);
    }

    /// <summary>
    /// The command's usage, description, arguments and options, the global options and its examples.
    /// </summary>
    public string GenerateHelp(Type commandType)
    {
      var rootSet = OptionSet.Of(OptionTypes.Create(myRootType));
      var commandSet = OptionSet.Of(OptionTypes.Create(commandType));
      var definition = commandType.GetCustomAttribute<CommandDefinitionAttribute>();
      var arguments = commandSet.Options.Where(x => !x.Attribute.IsKeyed).OrderBy(x => x.Attribute.NonKeyedIndex).ToList();
      var usage = string.Join("", arguments.Select(x => " " + (x.Attribute.IsRequired ? x.Attribute.SymbolicValue : "[" + x.Attribute.SymbolicValue + "]")));
      var text = new FormattedTextBuilder()
        .Text($"Usage: {myAppName} {definition.Name}{usage} [options]")
        .Break().Text(definition.HelpText ?? "");
      Options(text, "Arguments:", arguments);
      Options(text, "Options:", commandSet.Options.Where(x => x.Attribute.IsKeyed));
      Options(text, "Global options:", rootSet.Options);
      Examples(text, commandType);
      return Epilog(text);
    }

    private void Options(FormattedTextBuilder text, string title, IEnumerable<OptionNode> options)
    {
      var list = options.ToList();
      if (list.Count == 0)
        return;
      text.Break().Text(title);
      foreach (var option in list)
      {
        var attribute = option.Attribute;
        var name = OptionTypes.Describe(myMarkers, attribute);
        if (attribute.IsKeyed && !attribute.IsSwitch)
          name += myMarkers.ValueSeparator + (attribute.SymbolicValue ?? "<value>");
        if (attribute.Alias != null)
          name += ", " + OptionTypes.FormatKey(myMarkers, attribute.Alias);
        Row(text, name, attribute.HelpText);
      }
    }

    private void Examples(FormattedTextBuilder text, Type type)
    {
      var examples = OptionTypes.GetStaticMethods<UsageExamplesAttribute>(type)
        .SelectMany(x => (IEnumerable<UsageExample>) x.Invoke(null, null))
        .Where(x => x.Filters.All(f => f.IsSatisfied))
        .ToList();
      if (examples.Count == 0)
        return;
      text.Break().Text("Examples:");
      foreach (var example in examples)
      {
        text.NewLine().Text("  " + example.Description)
          .NewLine().Text("    " + ExampleFormatter.Format(example.Options, ExampleFormatFlags.Reductive | ExampleFormatFlags.NoSplitStringValues));
      }
    }

    private string Epilog(FormattedTextBuilder text)
    {
      foreach (var method in OptionTypes.GetStaticMethods<HelpEpilogAttribute>(myRootType))
        method.Invoke(null, new object[] { text });
      return text.NewLine().ToString();
    }

    /// <summary>
    /// "  name" padded to the line width, then the help text; each further line of the text is
    /// indented to the same column.
    /// </summary>
    private void Row(FormattedTextBuilder text, string name, string help)
    {
      text.NewLine().Text("  " + name);
      if (string.IsNullOrEmpty(help))
        return;
      if (name.Length + 3 > myLineWidth)
        text.NewLine().Text(new string(' ', myLineWidth));
      else
        text.Text(new string(' ', myLineWidth - 2 - name.Length));
      var lines = help.Split('\n');
      text.Text(lines[0]);
      foreach (var line in lines.Skip(1))
        text.NewLine().Text(new string(' ', myLineWidth) + line);
    }
  }
}

namespace JetBrains.Util.CommandLineMapper.OptionFormatters.Help.Options
{
  public sealed class OptionFormatter : IOptionFormatter
  {
    private readonly IOptionMarkers myMarkers;

    public OptionFormatter(IOptionMarkers markers)
    {
      myMarkers = markers ?? throw new ArgumentNullException(nameof(markers));
    }

    public string FormatName<TOptions, TValue>(Expression<Func<TOptions, TValue>> member)
    {
      return Format(member, false) ?? throw new ArgumentException($"No option is bound to '{member}'", nameof(member));
    }

    public string TryFormatName<TOptions, TValue>(Expression<Func<TOptions, TValue>> member)
    {
      return Format(member, true);
    }

    /// <summary>
    /// The key of the option field the chain ends at; with onlyOffered, null when a member or type
    /// on the chain carries a filter that does not hold here.
    /// </summary>
    private string Format(LambdaExpression member, bool onlyOffered)
    {
      var body = member.Body;
      while (body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert)
        body = unary.Operand;
      var attribute = (body as MemberExpression)?.Member.GetCustomAttribute<AbstractOptionAttribute>(true);
      if (attribute == null || !attribute.IsKeyed)
        return null;
      if (onlyOffered)
      {
        for (var e = body as MemberExpression; e != null; e = e.Expression as MemberExpression)
          if (!OptionFilterAttribute.AreSatisfied(e.Member) || !OptionFilterAttribute.AreSatisfied(e.Member.DeclaringType) || !OptionFilterAttribute.AreSatisfied(e.Type))
            return null;
        if (!OptionFilterAttribute.AreSatisfied(member.Parameters[0].Type))
          return null;
      }

      return OptionTypes.FormatKey(myMarkers, attribute.Name);
    }
  }

  public sealed class ExampleFormatter : IExampleFormatter
  {
    private readonly Type myRootType;
    private readonly IOptionMarkers myMarkers;

    public ExampleFormatter(Type rootType, IOptionMarkers markers)
    {
      myRootType = rootType ?? throw new ArgumentNullException(nameof(rootType));
      myMarkers = markers ?? throw new ArgumentNullException(nameof(markers));
    }

    /// <summary>
    /// The program, the command, the plain arguments by position, the keys, then the arguments an
    /// argument taking the rest holds (after "--" when one of them starts like a key).
    /// </summary>
    public string Format(object options, ExampleFormatFlags flags)
    {
      if (options == null)
        throw new ArgumentNullException(nameof(options));
      var plain = new SortedDictionary<int, string>();
      var keys = new List<string>();
      var rest = new List<string>();
      var commandName = OptionTypes.GetCommandName(options.GetType());
      if (commandName != null)
        plain[0] = commandName;
      Collect(options, flags, plain, keys, rest);
      if (rest.Count > 0 && CommandLineTokenizer.Split("program " + rest[0]).Any(x => x.StartsWith(myMarkers.ShortKeyPrefix, StringComparison.Ordinal)))
        rest.Insert(0, myMarkers.LongKeyPrefix);
      return string.Join(" ", new[] { OptionTypes.GetAppName(myRootType) }.Concat(plain.Values).Concat(keys).Concat(rest));
    }

    private void Collect(object options, ExampleFormatFlags flags, SortedDictionary<int, string> plain, List<string> keys, List<string> rest)
    {
      var defaults = OptionTypes.Create(options.GetType());
      foreach (var field in OptionTypes.GetFields(options.GetType()))
      {
        var value = field.GetValue(options);
        if (value == null || !OptionFilterAttribute.AreSatisfied(field))
          continue;
        if (field.IsDefined(typeof(SubOptionsAttribute)) || field.IsDefined(typeof(CommandGroupAttribute)))
        {
          var commandName = OptionTypes.GetCommandName(value.GetType());
          if (commandName != null)
            plain[0] = commandName;
          if (OptionFilterAttribute.AreSatisfied(value.GetType()))
            Collect(value, flags, plain, keys, rest);
          continue;
        }

        var attribute = field.GetCustomAttribute<AbstractOptionAttribute>(true);
        if (attribute == null)
          continue;
        if (attribute.IsSwitch)
        {
          if ((bool) value)
            keys.Add(OptionTypes.FormatKey(myMarkers, attribute.Name));
          continue;
        }

        var isList = ValueConverter.GetListElementType(field.FieldType) != null;
        var defaultValue = field.GetValue(defaults);
        if ((flags & ExampleFormatFlags.Reductive) != 0 &&
            (Equals(value, defaultValue) || isList && defaultValue != null && ValueConverter.AsList(value).SequenceEqual(ValueConverter.AsList(defaultValue))))
          continue;
        foreach (var item in isList ? ValueConverter.AsList(value) : new[] { value })
        {
          var text = attribute is ISupportRawValueFormat ? item.ToString() : ValueConverter.Format(item);
          if (text.Length == 0)
            continue;
          if (!(attribute is ISupportRawValueFormat) && (!(item is string) || (flags & ExampleFormatFlags.NoSplitStringValues) != 0))
            text = text.QuoteIfNeeded();
          if (attribute.IsKeyed)
            keys.Add(OptionTypes.FormatKey(myMarkers, attribute.Name) + myMarkers.ValueSeparator + text);
          else if (attribute.TakesRest)
            rest.Add(text);
          else
            plain[attribute.NonKeyedIndex] = text;
        }
      }
    }
  }
}
