/*
 * Holds fixed tracking settings: a product name, profile id and version, where the name is
 * normalized once in the constructor and no setter is public.
 */
using System;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class TrackingDescriptor
  {
    public TrackingDescriptor(string productName, string googleProfileId, Version productVersion)
    {
      // Spaces become underscores and a fixed domain suffix is appended, so "dot Memory" becomes
      // "dot_Memory" plus that suffix.
      ProductName = productName.Replace(" ", "_") + ".jetbrains.com";

      GoogleProfileId = googleProfileId;
      ProductVersion = productVersion;
    }

    public string ProductName
    {
      get;
      private set;
    }

    public string GoogleProfileId
    {
      get;
      private set;
    }

    public Version ProductVersion
    {
      get;
      private set;
    }
  }
}
