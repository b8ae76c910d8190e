// Replaces the command-line mapper's engine (JetBrains.Util.CommandLineMapper.Impl): fills the attributed fields of option objects from the parsed arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.CommandLine;
using JetBrains.Util.CommandLineMapper.Attributes;
using JetBrains.Util.CommandLineMapper.Context;

namespace JetBrains.Util.CommandLineMapper.Impl
{
  /// <summary>
  /// One option field of one option object.
  /// </summary>
  internal sealed class OptionNode
  {
    public OptionNode(AbstractOptionAttribute attribute, FieldInfo field, object owner)
    {
      Attribute = attribute;
      Field = field;
      Owner = owner;
    }

    public AbstractOptionAttribute Attribute { get; }
    public FieldInfo Field { get; }
    public object Owner { get; }

    public bool Matches(string key) => Attribute.IsKeyed && (key == Attribute.Name || key == Attribute.Alias);
  }

  /// <summary>
  /// The options offered here (filters hold) of an object and of its sub-options, which are created
  /// where their fields are null.
  /// </summary>
  internal sealed class OptionSet
  {
    public readonly List<OptionNode> Options = new List<OptionNode>();
    public object Root;
    public FieldInfo CommandField;
    public object CommandOwner;
    public CommandGroupAttribute CommandGroup;

    public static OptionSet Of(object instance)
    {
      var set = new OptionSet { Root = instance };
      set.Walk(instance);
      return set;
    }

    private void Walk(object instance)
    {
      foreach (var field in OptionTypes.GetFields(instance.GetType()))
      {
        var offered = OptionFilterAttribute.AreSatisfied(field);
        if (field.IsDefined(typeof(SubOptionsAttribute)))
        {
          var sub = field.GetValue(instance);
          if (sub == null)
            field.SetValue(instance, sub = OptionTypes.Create(field.FieldType));
          if (offered && OptionFilterAttribute.AreSatisfied(sub.GetType()))
            Walk(sub);
          continue;
        }

        if (!offered)
          continue;
        var group = field.GetCustomAttribute<CommandGroupAttribute>();
        if (group != null)
        {
          CommandField = field;
          CommandOwner = instance;
          CommandGroup = group;
        }

        var attribute = field.GetCustomAttribute<AbstractOptionAttribute>(true);
        if (attribute != null)
          Options.Add(new OptionNode(attribute, field, instance));
      }
    }
  }

  internal static class OptionTypes
  {
    /// <summary>
    /// The instance fields of the type and its bases, the most derived type's first.
    /// </summary>
    public static IEnumerable<FieldInfo> GetFields(Type type)
    {
      for (var t = type; t != null && t != typeof(object); t = t.BaseType)
        foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          yield return field;
    }

    public static object Create(Type type) => Activator.CreateInstance(type, true);

    /// <summary>
    /// The commands of the group that are offered here, by name.
    /// </summary>
    public static IReadOnlyDictionary<string, Type> GetCommands(CommandGroupAttribute group)
    {
      var commands = new Dictionary<string, Type>();
      if (group != null)
        foreach (var type in group.CommandTypes.Where(OptionFilterAttribute.AreSatisfied))
          commands.Add(GetCommandName(type), type);
      return commands;
    }

    public static string GetCommandName(Type type) => type.GetCustomAttribute<CommandDefinitionAttribute>()?.Name;

    public static string GetAppName(Type rootType)
    {
      return rootType.GetCustomAttributes<AppNameAttribute>().FirstOrDefault(x => x.IsSatisfied)?.Name ??
             Assembly.GetEntryAssembly()?.GetName().Name;
    }

    public static IEnumerable<MethodInfo> GetStaticMethods<TAttribute>(Type type) where TAttribute : Attribute
    {
      return type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(x => x.IsDefined(typeof(TAttribute)));
    }

    public static string FormatKey(IOptionMarkers markers, string name)
    {
      return (name.Length == 1 ? markers.ShortKeyPrefix : markers.LongKeyPrefix) + name;
    }

    public static string Describe(IOptionMarkers markers, AbstractOptionAttribute attribute)
    {
      return attribute.IsKeyed ? FormatKey(markers, attribute.Name) : attribute.SymbolicValue;
    }
  }

  internal sealed class CommandLineMapper<T> : ICommandLineMapper<T> where T : class
  {
    private readonly IOptionMarkers myMarkers;
    private readonly MapperContext myContext;
    private readonly HelpGenerator myHelpGenerator;

    public CommandLineMapper(IOptionMarkers markers, MapperContext context)
    {
      myMarkers = markers ?? throw new ArgumentNullException(nameof(markers));
      myContext = context;
      myHelpGenerator = new HelpGenerator(typeof(T), markers, context.HelpLineWidth);
    }

    public IHelpGenerator HelpGenerator => myHelpGenerator;

    public T Map(ICommandLineParser parser) => Map(parser, null);

    public T Map(ICommandLineParser parser, Action<string> onHelp)
    {
      var root = (T) OptionTypes.Create(typeof(T));
      var rootSet = OptionSet.Of(root);
      var commands = OptionTypes.GetCommands(rootSet.CommandGroup);
      var scan = new Scan(parser, rootSet, commands, onHelp != null && typeof(T).IsDefined(typeof(SupportsHelpKeysAttribute)));
      var plain = scan.Plain;

      var isHelpCommand = onHelp != null && typeof(T).IsDefined(typeof(SupportsHelpCommandAttribute)) && plain.FirstOrDefault() == "help";
      if (scan.IsHelp || isHelpCommand)
      {
        var name = isHelpCommand ? plain.ElementAtOrDefault(1) : plain.FirstOrDefault();
        if (name == null)
          onHelp(myHelpGenerator.GenerateHelp());
        else if (commands.TryGetValue(name, out var commandType))
          onHelp(myHelpGenerator.GenerateHelp(commandType));
        else
          throw new CommandLineException($"Unknown command '{name}'");
        return null;
      }

      var firstIndex = 0;
      if (rootSet.CommandGroup != null)
      {
        if (plain.Count == 0)
          throw new CommandMissingException("No command specified");
        if (scan.CommandSet == null)
          throw new CommandLineException($"Unknown command '{plain[0]}'");
        rootSet.CommandField.SetValue(rootSet.CommandOwner, scan.CommandSet.Root);
        firstIndex = 1;
      }

      var options = rootSet.Options.Concat(scan.CommandSet?.Options ?? Enumerable.Empty<OptionNode>()).ToList();
      var given = new HashSet<OptionNode>();
      foreach (var (key, value, token) in scan.Keyed)
      {
        var node = options.FirstOrDefault(x => x.Matches(key)) ?? throw new CommandLineException($"Unknown option '{token}'");
        Assign(node, value, token);
        given.Add(node);
      }

      for (var index = firstIndex; index < plain.Count; index++)
      {
        var node = options.FirstOrDefault(x => x.Attribute.NonKeyedIndex == index);
        if (node == null)
        {
          if (myContext.IsIgnoreExcessiveArguments)
            continue;
          throw new CommandLineException($"Unexpected argument '{plain[index]}'");
        }

        var value = node.Attribute.TakesRest ? string.Join(" ", plain.Skip(index).Select(CommandLineUtil.QuoteIfNeeded)) : plain[index];
        Assign(node, value, value);
        given.Add(node);
        if (node.Attribute.TakesRest)
          break;
      }

      var missing = options.FirstOrDefault(x => x.Attribute.IsRequired && !given.Contains(x));
      if (missing != null)
        throw new CommandLineException($"Missing required argument {OptionTypes.Describe(myMarkers, missing.Attribute)}");
      return root;
    }

    /// <summary>
    /// The arguments sorted into plain ones and keys with their values: `--key=value`, `--key value`
    /// (unless the option is a switch), `-k`; after `--` every argument is plain. The first plain
    /// argument picks the command.
    /// </summary>
    private sealed class Scan
    {
      public readonly List<string> Plain = new List<string>();
      public readonly List<(string Key, string Value, string Token)> Keyed = new List<(string, string, string)>();
      public readonly bool IsHelp;
      public readonly OptionSet CommandSet;

      public Scan(ICommandLineParser parser, OptionSet rootSet, IReadOnlyDictionary<string, Type> commands, bool supportsHelpKeys)
      {
        List<OptionSet> anyCommandSets = null;
        var keysEnded = false;
        var args = parser.Arguments;
        for (var i = 0; i < args.Count; i++)
        {
          var token = args[i];
          if (!keysEnded && token == parser.LongKeyPrefix)
          {
            keysEnded = true;
            continue;
          }

          if (keysEnded || token.Length < 2 || !token.StartsWith(parser.ShortKeyPrefix, StringComparison.Ordinal))
          {
            Plain.Add(token);
            if (Plain.Count == 1 && commands.TryGetValue(token, out var commandType))
              CommandSet = OptionSet.Of(OptionTypes.Create(commandType));
            continue;
          }

          var key = token.Substring(token.StartsWith(parser.LongKeyPrefix, StringComparison.Ordinal) ? parser.LongKeyPrefix.Length : parser.ShortKeyPrefix.Length);
          string value = null;
          var separator = key.IndexOf(parser.ValueSeparator);
          if (separator >= 0)
          {
            value = key.Substring(separator + 1);
            key = key.Substring(0, separator);
          }

          if (supportsHelpKeys && (key == "help" || key == "h"))
          {
            IsHelp = true;
            continue;
          }

          // Before the command is known, a key of any command tells whether it takes the next token.
          var node = Find(key, rootSet, CommandSet);
          if (node == null && CommandSet == null)
            node = (anyCommandSets ??= commands.Values.Select(x => OptionSet.Of(OptionTypes.Create(x))).ToList())
              .Select(x => Find(key, x, null)).FirstOrDefault(x => x != null);
          if (node == null)
          {
            if (!parser.TreatUndefinedKeyAsIs)
              throw new CommandLineException($"Unknown option '{token}'");
            Plain.Add(token);
            continue;
          }

          if (value == null && !node.Attribute.IsSwitch && i + 1 < args.Count)
            value = args[++i];
          Keyed.Add((key, value, token));
        }
      }
    }

    private static OptionNode Find(string key, OptionSet rootSet, OptionSet commandSet)
    {
      return rootSet.Options.FirstOrDefault(x => x.Matches(key)) ?? commandSet?.Options.FirstOrDefault(x => x.Matches(key));
    }

    private void Assign(OptionNode node, string value, string token)
    {
      var attribute = node.Attribute;
      if (value == null && !attribute.IsSwitch)
        throw new CommandLineException($"Option '{token}' needs a value");
      var elementType = ValueConverter.GetListElementType(node.Field.FieldType);
      object converted;
      try
      {
        converted = value == null ? true : attribute.Convert(value, elementType ?? attribute.ValueType ?? node.Field.FieldType);
      }
      catch (Exception e) when (!(e is CommandLineException))
      {
        throw new CommandLineException($"Invalid value '{value}' of {OptionTypes.Describe(myMarkers, attribute)}: {e.Message}", e);
      }

      if (elementType == null)
      {
        node.Field.SetValue(node.Owner, converted);
        return;
      }

      var list = (IList) Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
      foreach (var item in (IEnumerable) node.Field.GetValue(node.Owner) ?? Array.Empty<object>())
        list.Add(item);
      list.Add(converted);
      node.Field.SetValue(node.Owner, list);
    }
  }
}
