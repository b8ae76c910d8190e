// Replaces the code-annotation attributes (JetBrains.Annotations): markers for analysers, no behaviour.
using System;

namespace JetBrains.Annotations
{
  [AttributeUsage(AttributeTargets.All)]
  public sealed class NotNullAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class CanBeNullAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class ItemNotNullAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class InstantHandleAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
  public sealed class StringFormatMethodAttribute : Attribute
  {
    public StringFormatMethodAttribute(string formatParameterName)
    {
      FormatParameterName = formatParameterName;
    }

    public string FormatParameterName { get; }
  }

  [Flags]
  public enum ImplicitUseKindFlags
  {
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    Access = 1,
    Assign = 2,
    InstantiatedWithFixedConstructorSignature = 4,
    InstantiatedNoFixedConstructorSignature = 8
  }

  /// <summary>
  /// The JetBrains.Annotations attribute also takes ImplicitUseTargetFlags and exposes TargetFlags;
  /// this stub takes only the use kind.
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  public sealed class UsedImplicitlyAttribute : Attribute
  {
    public UsedImplicitlyAttribute()
      : this(ImplicitUseKindFlags.Default)
    {
    }

    public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags)
    {
      UseKindFlags = useKindFlags;
    }

    public ImplicitUseKindFlags UseKindFlags { get; }
  }
}
