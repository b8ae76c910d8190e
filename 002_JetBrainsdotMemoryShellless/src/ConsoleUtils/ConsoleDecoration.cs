/*
 * Sets the console's foreground and background colors and returns a disposable that puts back the
 * colors captured before the switch, so a using block limits the new colors to its scope.
 * ForegroundColor keeps the current background.
 */
using System;
using JetBrains.Common.Util;

namespace JetBrains.dotMemory.Shellless.ConsoleUtils
{
  public static class ConsoleDecoration
  {
    public static IDisposable Colors(ConsoleColor foreground, ConsoleColor background)
    {
      var prevForeground = Console.ForegroundColor;
      var prevBackground = Console.BackgroundColor;

      Console.ForegroundColor = foreground;
      Console.BackgroundColor = background;

      var result = new TransientLifetime("Colors");
      result.Instance.AddAction(() =>
      {
        Console.ForegroundColor = prevForeground;
        Console.BackgroundColor = prevBackground;
      });
      return result;
    }

    public static IDisposable ForegroundColor(ConsoleColor foreground)
    {
      return Colors(foreground, Console.BackgroundColor);
    }
  }
}
