using System.Globalization;

namespace JetBrains.dotMemory.Core.Formatters
{
  /// <summary>
  /// Short counts for progress lines: 999, 1.2K, 35K, 4.1M, 2G.
  /// </summary>
  public static class ItemsCountFormatter
  {
    private static readonly string[] ourSuffixes = { "", "K", "M", "G", "T" };

    public static string Format(ulong count)
    {
      var value = (double) count;
      var index = 0;
      while (value >= 1000 && index < ourSuffixes.Length - 1)
      {
        value /= 1000;
        index++;
      }

      // One decimal only below ten units, so the text stays at most four characters long.
      var format = index > 0 && value < 10 ? "0.#" : "0";
      return value.ToString(format, CultureInfo.InvariantCulture) + ourSuffixes[index];
    }
  }
}
