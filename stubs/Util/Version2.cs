// Replaces the platform's version number (JetBrains.Util.Version2): dotted numbers that compare part by part.
using System;
using System.Linq;

namespace JetBrains.Util
{
  public sealed class Version2 : IComparable<Version2>, IEquatable<Version2>
  {
    private readonly int[] myParts;

    public Version2(params int[] parts)
    {
      myParts = parts.Length == 0 ? new[] { 0 } : parts;
    }

    public int Major => myParts[0];
    public int Minor => myParts.Length > 1 ? myParts[1] : 0;

    /// <summary>Reads the leading dotted numbers, as in "8.0.11" or "8.0.11-rc1"; throws on text without them.</summary>
    public static Version2 Parse(string text)
    {
      var numbers = new string(text.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
      return new Version2(numbers.Split('.').Select(int.Parse).ToArray());
    }

    public int CompareTo(Version2 other)
    {
      if (other == null)
        return 1;
      for (var i = 0; i < Math.Max(myParts.Length, other.myParts.Length); i++)
      {
        var result = (i < myParts.Length ? myParts[i] : 0).CompareTo(i < other.myParts.Length ? other.myParts[i] : 0);
        if (result != 0)
          return result;
      }

      return 0;
    }

    public bool Equals(Version2 other) => CompareTo(other) == 0;

    public override bool Equals(object obj) => Equals(obj as Version2);

    public override int GetHashCode() => myParts.Reverse().SkipWhile(x => x == 0).Aggregate(17, (h, x) => h * 31 + x);

    public override string ToString() => string.Join(".", myParts);
  }
}
