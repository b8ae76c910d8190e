// Replaces the lifetime library (JetBrains.Lifetimes): a lifetime runs its termination actions in reverse order once.
using System;
using System.Collections.Generic;

namespace JetBrains.Lifetimes
{
  /// <summary>
  /// A span of time that ends once; what is bound to it is undone, last first, when it ends.
  /// </summary>
  public sealed class Lifetime
  {
    private readonly object myMutex = new object();
    private readonly List<Action> myActions = new List<Action>();
    private bool myIsTerminated;

    internal Lifetime(string id)
    {
      Id = id;
    }

    public static readonly Lifetime Eternal = new Lifetime("Eternal");

    public string Id { get; }

    public bool IsAlive
    {
      get { lock (myMutex) return !myIsTerminated; }
    }

    public bool IsNotAlive => !IsAlive;

    public static LifetimeDefinition Define(Lifetime parent, string id = null)
    {
      var definition = new LifetimeDefinition(id);
      if (parent != null)
        parent.OnTermination(definition.Terminate);
      return definition;
    }

    /// <summary>
    /// On a lifetime that has already ended the action runs at once.
    /// </summary>
    public void OnTermination(Action action)
    {
      if (action == null)
        throw new ArgumentNullException(nameof(action));
      lock (myMutex)
      {
        if (!myIsTerminated)
        {
          myActions.Add(action);
          return;
        }
      }

      action();
    }

    public Lifetime AddAction(Action action)
    {
      OnTermination(action);
      return this;
    }

    public void OnTermination(IDisposable disposable)
    {
      if (disposable == null)
        throw new ArgumentNullException(nameof(disposable));
      OnTermination(disposable.Dispose);
    }

    /// <summary>
    /// Runs the opening now and the closing when the lifetime ends; nothing runs on an ended lifetime.
    /// </summary>
    public void Bracket(Action opening, Action closing)
    {
      if (IsNotAlive)
        return;
      opening();
      OnTermination(closing);
    }

    internal void Terminate()
    {
      Action[] actions;
      lock (myMutex)
      {
        if (myIsTerminated)
          return;
        myIsTerminated = true;
        actions = myActions.ToArray();
        myActions.Clear();
      }

      List<Exception> errors = null;
      for (var i = actions.Length - 1; i >= 0; i--)
      {
        try
        {
          actions[i]();
        }
        catch (Exception e)
        {
          (errors ??= new List<Exception>()).Add(e);
        }
      }

      if (errors != null)
        throw new AggregateException(errors);
    }

    public override string ToString() => "Lifetime `" + Id + "`";
  }

  /// <summary>
  /// The owner's handle of a lifetime: only the definition can end it.
  /// </summary>
  public sealed class LifetimeDefinition : IDisposable
  {
    public LifetimeDefinition(string id = null)
    {
      Lifetime = new Lifetime(id);
    }

    public Lifetime Lifetime { get; }

    public void Terminate()
    {
      Lifetime.Terminate();
    }

    public void Dispose()
    {
      Terminate();
    }
  }
}
