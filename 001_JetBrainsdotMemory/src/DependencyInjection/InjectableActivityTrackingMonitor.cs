/*
 * Adapts the Google activity tracking monitor for the injector. The Inject tokens select which
 * registered values feed each constructor argument, and the tracker parameters object is unpacked
 * into the session count and visit times for the base constructor.
 */
using System;
using System.Runtime.InteropServices;
using BLL.Interface.Lexic;
using JetBrains.Annotations;
using JetBrains.Common.ActivityTracking.GA.Impl;
using JetBrains.Common.Util;
using JetBrains.JetInjector;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class InjectableActivityTrackingMonitor : GoogleActivityTrackingMonitor
  {
    // ReSharper disable MemberCanBePrivate.Global
    public const string ProductShortNameParam = "productShortName";
    public const string GoogleProfileIDParam = "googleProfileID";
    /// <summary>
    /// This is the token under which TrackerParameters must be registered. Its members are read in
    /// the base call, so a null value would throw there.
    /// </summary>
    public const string Parameters = "TrackingParameters";
    public const string IID = "iid";
    // ReSharper restore MemberCanBePrivate.Global

    public InjectableActivityTrackingMonitor([Inject(ProductShortNameParam)] [NotNull] string productShortName, Version productVersion,
      [Inject(GoogleProfileIDParam)] [NotNull] string googleProfileID, [NotNull] ILog log, [Optional, CanBeNull] ILexiconPlugin lexiconPlugin,
      [Inject(Parameters)] TrackerParameters parameters, [Inject(IID)] string iid)
      : base(productShortName, productVersion, googleProfileID, log, lexiconPlugin, iid, parameters.SessionsCount,  
        parameters.FirstVisitTime, parameters.LastVisitTime, parameters.CurrnetVisitTime)
    {
    }
  }
}
