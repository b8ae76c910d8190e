// Replaces the command-line mapper's attributes (JetBrains.CommandLine, JetBrains.Util.CommandLineMapper.Attributes*): how option classes declare keys, arguments, commands and help.
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper.Impl;

namespace JetBrains.CommandLine
{
  /// <summary>
  /// Binds a field to a key (`--name`) or to the plain argument at a position (0 is the command).
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public abstract class AbstractOptionAttribute : Attribute
  {
    protected AbstractOptionAttribute(string name)
    {
      Name = name;
      NonKeyedIndex = -1;
    }

    protected AbstractOptionAttribute(int nonKeyedIndex, string symbolicValue)
    {
      NonKeyedIndex = nonKeyedIndex;
      SymbolicValue = symbolicValue;
    }

    public string Name { get; }
    public string Alias { get; set; }
    /// <summary>The position of a plain argument; -1 for a key.</summary>
    public int NonKeyedIndex { get; }
    /// <summary>What help shows for the value, for example "&lt;path&gt;".</summary>
    public string SymbolicValue { get; set; }
    public string HelpText { get; set; }
    public bool IsRequired { get; set; }
    /// <summary>A plain argument that takes this and every later plain argument.</summary>
    public bool TakesRest { get; set; }

    public bool IsKeyed => NonKeyedIndex < 0;

    /// <summary>A key without a value (a switch).</summary>
    public virtual bool IsSwitch => false;

    /// <summary>The type a value converts to; null for the field's type.</summary>
    public virtual Type ValueType => null;

    protected virtual object ConvertValue(string value, Type type)
    {
      return ValueConverter.Convert(value, type);
    }

    internal object Convert(string value, Type type) => ConvertValue(value, type);
  }
}

namespace JetBrains.CommandLine.Usage
{
  /// <summary>
  /// An option whose value's ToString() is written into examples as it is (it quotes itself).
  /// </summary>
  public interface ISupportRawValueFormat
  {
  }
}

namespace JetBrains.Util.CommandLineMapper.Attributes
{
  using JetBrains.CommandLine;

  public sealed class BoolOptionAttribute : AbstractOptionAttribute
  {
    public BoolOptionAttribute(string name) : base(name)
    {
    }

    public override bool IsSwitch => true;
  }

  public sealed class FileOptionAttribute : AbstractOptionAttribute
  {
    public FileOptionAttribute(string name) : base(name)
    {
      SymbolicValue = "<path>";
    }

    public FileOptionAttribute(int nonKeyedIndex, string symbolicValue) : base(nonKeyedIndex, symbolicValue)
    {
    }

    public override Type ValueType => typeof(FileSystemPath);
  }

  /// <summary>
  /// A key or argument converted to the field's type: text, number, time span, enum (kebab-case
  /// names), a type with a static Parse(string), or a list of these (one per occurrence).
  /// </summary>
  public sealed class OptionAttribute : AbstractOptionAttribute
  {
    public OptionAttribute(string name, string symbolicValue = "<value>") : base(name)
    {
      SymbolicValue = symbolicValue;
    }

    public OptionAttribute(int nonKeyedIndex, string symbolicValue) : base(nonKeyedIndex, symbolicValue)
    {
    }
  }

  /// <summary>
  /// A field holding an object whose own options are mapped too (created when null).
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class SubOptionsAttribute : Attribute
  {
  }

  /// <summary>
  /// The field gets the options of the command the first plain argument names, one of these types.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class CommandGroupAttribute : Attribute
  {
    public CommandGroupAttribute(params Type[] commandTypes)
    {
      CommandTypes = commandTypes;
    }

    public Type[] CommandTypes { get; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class CommandDefinitionAttribute : Attribute
  {
    public CommandDefinitionAttribute(string name)
    {
      Name = name;
    }

    public string Name { get; }
    public string HelpText { get; set; }
  }

  /// <summary>
  /// The program's name in help and examples where the filter holds.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class AppNameAttribute : Attribute
  {
    public AppNameAttribute(string name, Type filterType = null)
    {
      Name = name;
      FilterType = filterType;
    }

    public string Name { get; }
    public Type FilterType { get; }

    public bool IsSatisfied => FilterType == null || ((OptionFilterAttribute) Activator.CreateInstance(FilterType)).IsSatisfied;
  }

  /// <summary>`--help` and `-h` print help.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SupportsHelpKeysAttribute : Attribute
  {
  }

  /// <summary>`help` and `help &lt;command&gt;` print help.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SupportsHelpCommandAttribute : Attribute
  {
  }

  /// <summary>A static method taking a FormattedTextBuilder that ends the help.</summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class HelpEpilogAttribute : Attribute
  {
  }

  /// <summary>A static method returning the UsageExamples that help shows.</summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class UsageExamplesAttribute : Attribute
  {
  }

  /// <summary>
  /// An option, command or example carrying a filter exists only where the filter holds.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field, AllowMultiple = true)]
  public abstract class OptionFilterAttribute : Attribute
  {
    public abstract bool IsSatisfied { get; }

    public static bool AreSatisfied(MemberInfo member)
    {
      return member.GetCustomAttributes<OptionFilterAttribute>(true).All(x => x.IsSatisfied);
    }
  }

  public sealed class WindowsOptionFilterAttribute : OptionFilterAttribute
  {
    public override bool IsSatisfied => PlatformUtil.IsRunningUnderWindows;
  }

  public sealed class NixOptionFilterAttribute : OptionFilterAttribute
  {
    public override bool IsSatisfied => !PlatformUtil.IsRunningUnderWindows;
  }
}

namespace JetBrains.Util.CommandLineMapper.Attributes.Advanced.Naming
{
  public static class OptionNaming
  {
    /// <summary>
    /// "HasSnapshot" gives "has-snapshot", "VERBOSE" gives "verbose".
    /// </summary>
    public static string ToKebabCase(string name)
    {
      var builder = new StringBuilder(name.Length + 4);
      for (var i = 0; i < name.Length; i++)
      {
        var c = name[i];
        var startsWord = char.IsUpper(c) && i > 0 &&
                         (!char.IsUpper(name[i - 1]) || i + 1 < name.Length && char.IsLower(name[i + 1]));
        if (startsWord && name[i - 1] != '_')
          builder.Append('-');
        builder.Append(c == '_' ? '-' : char.ToLowerInvariant(c));
      }

      return builder.ToString();
    }
  }
}
