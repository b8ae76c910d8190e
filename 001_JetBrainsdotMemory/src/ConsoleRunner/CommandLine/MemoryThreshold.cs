/*
 * Holds a memory amount or a percentage read from a number with a unit suffix, converts amounts to
 * bytes with 1024 as the step between units, and writes back the same form Parse reads.
 */
using System;
using System.Globalization;
using JetBrains.Annotations;

namespace JetBrains.dotMemory.Core.CommandLine
{
  /// <summary>
  /// An amount of memory (KB, MB, GB) or a share of it (percent), written as "50%" or "1.5GB".
  /// </summary>
  public sealed class MemoryThreshold
  {
    public enum MeasureUnits
    {
      Percent,
      KB,
      MB,
      GB
    }

    public MemoryThreshold(double value, MeasureUnits units)
    {
      Value = value;
      Units = units;
    }

    public double Value { get; }

    public MeasureUnits Units { get; }

    /// <summary>
    /// The amount in bytes (1 KB = 1024 bytes); a percent has none.
    /// </summary>
    public long Bytes
    {
      // The cast truncates toward zero: 1.5GB gives 1.5 × 1024³ = 1610612736 bytes, and 0.001KB
      // gives 1.
      get
      {
        switch (Units)
        {
          case MeasureUnits.KB:
            return (long) (Value * 1024);
          case MeasureUnits.MB:
            return (long) (Value * 1024 * 1024);
          case MeasureUnits.GB:
            return (long) (Value * 1024 * 1024 * 1024);
          default:
            // Percent lands here, so callers check Units before asking for bytes.
            throw new InvalidOperationException($"{this} is not an amount of memory");
        }
      }
    }

    [NotNull]
    public static MemoryThreshold Parse([NotNull] string text)
    {
      // Suffixes are tried in enum order (%, KB, MB, GB), ignoring case, so "100mb" parses;
      // AllowDecimalPoint alone rejects signs, spaces and thousands separators, so "-5MB" or "100
      // MB" throws FormatException.
      foreach (MeasureUnits units in Enum.GetValues(typeof(MeasureUnits)))
      {
        var suffix = GetSuffix(units);
        if (text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
          return new MemoryThreshold(double.Parse(text.Substring(0, text.Length - suffix.Length), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture), units);
      }

      throw new FormatException("Expected a number with %, KB, MB or GB, for example 50% or 100MB");
    }

    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture) + GetSuffix(Units);

    private static string GetSuffix(MeasureUnits units) => units == MeasureUnits.Percent ? "%" : units.ToString();
  }
}
