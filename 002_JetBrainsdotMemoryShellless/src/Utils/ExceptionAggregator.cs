/*
 * Runs a chain of guarded calls so that each step runs even when earlier ones fail, and collects
 * their exceptions for raising together at the end. Every Try method returns the same instance so
 * calls can be chained. TryAndReturn stores its result, or null on failure, in a shared slot that
 * the next TryWithLastResult casts and passes on. ThrowIfAny rethrows the collected errors as one
 * AggregateException, and ToException returns them that way or null.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Core
{
  public sealed class ExceptionAggregator
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(ExceptionAggregator));

    private readonly List<Exception> myExceptions = new List<Exception>(4);
    private readonly Action<Exception> myLogError;
    private object myLastResult; // may have no type

    public ExceptionAggregator([NotNull] Action<Exception> logError)
    {
      myLogError = logError ?? throw new ArgumentNullException("logError");
    }

    public ExceptionAggregator()
    {
      myLogError = Empty.Action<Exception>();
    }

    public bool IsEmpty
    {
      get { return myExceptions.Count == 0; }
    }

    [NotNull]
    public ExceptionAggregator Try([NotNull, InstantHandle] Action action)
    {
      if (action == null)
        throw new ArgumentNullException("action");

      try
      {
        action();
      }
      catch (AggregateException exception)
      {
        // An AggregateException is flattened one level into its inner exceptions and bypasses both
        // the callback and the error log.
        Catch(exception);
      }
      catch (Exception exception)
      {
        // Other exceptions go to the caller's callback first, and Catch(Exception) then also logs
        // them at error level.
        myLogError(exception);
        Catch(exception);
      }

      return this;
    }

    [NotNull]
    public ExceptionAggregator TryAndReturn<TResult>([NotNull, InstantHandle] Func<TResult> func)
    {
      if (func == null)
        throw new ArgumentNullException("func");

      try
      {
        myLastResult = func();
      }
      catch (AggregateException exception)
      {
        myLastResult = null;
        Catch(exception);
      }
      catch (Exception exception)
      {
        myLastResult = null;
        myLogError(exception);
        Catch(exception);
      }

      return this;
    }

    [NotNull]
    public ExceptionAggregator TryWithLastResult<TLastResult>([NotNull, InstantHandle] Action<TLastResult> action)
    {
      if (action == null)
        throw new ArgumentNullException("action");

      // A stored result of another type makes the cast throw InvalidCastException, which Try
      // collects. After a failed TryAndReturn, the null slot gives null for reference types and
      // throws NullReferenceException for value types.
      return Try(() => action((TLastResult) myLastResult));
    }

    [NotNull]
    public ExceptionAggregator ThrowIfAny()
    {
      if (myExceptions.Count > 0)
        throw new AggregateException(myExceptions);

      return this;
    }

    [NotNull]
    public ExceptionAggregator Catch([NotNull] Exception exception)
    {
      if (exception == null)
        throw new ArgumentNullException("exception");
      ourLogger.Error(exception);
      myExceptions.Add(exception);
      return this;
    }

    [NotNull]
    public ExceptionAggregator Catch([NotNull] AggregateException aggregateException)
    {
      if (aggregateException == null)
        throw new ArgumentNullException("aggregateException");
      myExceptions.AddRange(aggregateException.InnerExceptions);
      return this;
    }

    [CanBeNull]
    public AggregateException ToException()
    {
      return myExceptions.Count > 0 ? new AggregateException(myExceptions) : null;
    }
  }
}
