/*
 * Extension checks for the child-process options; they only print warnings and never fail. The
 * ProfileChildOptions overload flags include or exclude masks given without the profile-children
 * switch. The DeprecatedProfileChildOptions overload warns whenever its old mask is set and names
 * the replacement options. Every option name in the messages comes from the formatter.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public static class ProfileChildOptionsEx
  {
    public static void Validate([NotNull] this ProfileChildOptions options, [NotNull] IConsole console, [NotNull] IOptionFormatter optionFormatter)
    {
      if (options == null)
        throw new ArgumentNullException(nameof(options));
      if (console == null)
        throw new ArgumentNullException(nameof(console));
      if (optionFormatter == null)
        throw new ArgumentNullException(nameof(optionFormatter));

      // A mask counts as given when its list is non-null and non-empty. The options are left
      // unchanged here; only the warning is printed.
      if (!options.IsProfileChildren && (!CollectionUtil.IsNullOrEmpty(options.Filter.IncludeMask) || !CollectionUtil.IsNullOrEmpty(options.Filter.ExcludeMask)))
      {
        console.Warn(
          "You specified the '{0}' and/or '{1}' mask without specifying the '{2}' argument. This means that child processes will not be profiled. The mask will be used to filter out processes that can be accidentally captured by the profiler.",
          optionFormatter.FormatName<FilterOptions, IReadOnlyList<string>>(x => x.IncludeMask),
          optionFormatter.FormatName<FilterOptions, IReadOnlyList<string>>(x => x.ExcludeMask),
          optionFormatter.FormatName<ProfileChildOptions, bool>(x => x.IsProfileChildren));
      }
    }

    public static void Validate([NotNull] this DeprecatedProfileChildOptions options, [NotNull] IConsole console, [NotNull] IOptionFormatter optionFormatter)
    {
      if (options == null)
        throw new ArgumentNullException(nameof(options));
      if (console == null)
        throw new ArgumentNullException(nameof(console));
      if (optionFormatter == null)
        throw new ArgumentNullException(nameof(optionFormatter));

      // A null mask means the deprecated option was not supplied, so nothing is printed. An empty
      // but non-null list still triggers the warning.
      if (options.Mask == null)
        return;

      console.Warn(
        "The option '{0}' is deprecated and will be removed soon. Use '{1}' with '{2}' and/or '{3}' instead.",
        optionFormatter.FormatName<DeprecatedProfileChildOptions, IReadOnlyList<string>>(x => x.Mask),
        optionFormatter.FormatName<ProfileChildOptions, bool>(x => x.IsProfileChildren),
        optionFormatter.FormatName<FilterOptions, IReadOnlyList<string>>(x => x.IncludeMask),
        optionFormatter.FormatName<FilterOptions, IReadOnlyList<string>>(x => x.ExcludeMask));
    }
  }
}
