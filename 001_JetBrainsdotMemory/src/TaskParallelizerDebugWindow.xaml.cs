/*
 * Shows a WPF debug window that lists, by task title, which tasks hold a dispatcher resource and
 * which have released one. Each monitor event handler only enqueues a command under a lock and
 * posts ProcessInputsRoutine to the window's dispatcher, so the bound collections change on the
 * dispatcher thread alone. Maximum records the highest active count seen. The window starts
 * hidden, appears through Start, and closes when the given lifetime ends; closing unsubscribes
 * from the monitor and stops the drain loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using JetBrains.Common.APM.Interface;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.dotMemory
{
  public partial class TaskParallelizerDebugWindow : Window, INotifyPropertyChanged, Presentation.Interface.MainView.ITaskParallelizerDebugService
  {
    public enum Command
    {
      Captured, 
      Released, 
      Completed,
      Attached
    }

    /// <summary>
    /// Used for tasks whose Title is null, so all such tasks share the same list entries.
    /// </summary>
    private const string Unnamed = "Unnamed";
    private readonly IAsyncTaskDispatcherMonitor myDispatcherMonitor;
    private readonly ObservableCollection<string> myActiveItems = new ObservableCollection<string>();
    private readonly ObservableCollection<string> myPausedItems = new ObservableCollection<string>();
    private int myMaximum;
    private readonly object myInputsAccess = new object();
    /// <summary>
    /// Pending commands guarded by myInputsAccess and applied in arrival order by
    /// ProcessInputsRoutine.
    /// </summary>
    private readonly Queue<JetTuple<Command, string>> myInputs = new Queue<JetTuple<Command, string>>();
    /// <summary>
    /// 1 while a drain loop runs and 0 otherwise; it is switched with Interlocked so that only one
    /// loop runs at a time.
    /// </summary>
    private int myIsProcessSignalRunning;
    /// <summary>
    /// Set by OnClosing; the loop checks it before each command, so commands still queued at close
    /// are never applied.
    /// </summary>
    private bool myIsClosed;

    public TaskParallelizerDebugWindow()
    {
      InitializeComponent();
    }

    public TaskParallelizerDebugWindow(IAsyncTaskDispatcherMonitor dispatcherMonitor, Lifetime lifetime) : this()
    {
      myDispatcherMonitor = dispatcherMonitor;
      myDispatcherMonitor.ResourceCaptured += DispatcherMonitorOnResourceCaptured;
      myDispatcherMonitor.TaskCompleted += DispatcherMonitorOnTaskCompleted;
      myDispatcherMonitor.ResourceReleased += DispatcherMonitorOnResourceReleased;

      // When the lifetime ends, Stop closes the window, which runs the OnClosing unsubscription.
      lifetime.AddAction(Stop);
      
      // Makes this instance the binding source for the window's XAML.
      DataContext = this;
      Visibility = Visibility.Hidden;
    }

    public IAsyncTaskDispatcherMonitor AsyncTaskDispatcher
    {
      get { return myDispatcherMonitor; }
    }

    public ObservableCollection<string> ActiveItems
    {
      get { return myActiveItems; }
    }

    public ObservableCollection<string> PausedItems
    {
      get { return myPausedItems; }
    }

    public int MaxAvailable
    {
      get { return myDispatcherMonitor.ThreadsAvalaible; }
    }

    public int Maximum
    {
      get { return myMaximum; }
      private set
      {
        // Notifies bindings; the value only grows, because its one caller passes Math.Max of the
        // old value.
        myMaximum = value;
        var handler = PropertyChanged;
        if(handler !=null)
          handler(this, new PropertyChangedEventArgs(nameof(Maximum)));
      }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      myDispatcherMonitor.ResourceCaptured -= DispatcherMonitorOnResourceCaptured;
      myDispatcherMonitor.TaskCompleted -= DispatcherMonitorOnTaskCompleted;
      myDispatcherMonitor.ResourceReleased -= DispatcherMonitorOnResourceReleased;

      myIsClosed = true;
    }

    private void DispatcherMonitorOnResourceCaptured(object sender, JetBrains.DataFlow.EventArgs<ITask> eventArgs)
    {
      AddInputCommand(Command.Captured, eventArgs.Value);
    }

    private void DispatcherMonitorOnTaskCompleted(object sender, DataFlow.EventArgs<ITask> eventArgs)
    {
      AddInputCommand(Command.Completed, eventArgs.Value);
    }

    private void DispatcherMonitorOnResourceReleased(object sender, JetBrains.DataFlow.EventArgs<ITask> e)
    {
      AddInputCommand(Command.Released, e.Value);
    }

    private void AddInputCommand(Command command, ITask task)
    {
      lock (myInputsAccess)
        myInputs.Enqueue(new JetTuple<Command, string>(command, task.Title ?? Unnamed));
      
      // Every event posts one call, but whichever call runs drains the queue until it is empty, so
      // later calls may find nothing and exit.
      Dispatcher.BeginInvoke(new Action(ProcessInputsRoutine));
    }

    private void ProcessInputsRoutine()
    {
      // CompareExchange returns the previous flag; only a 0 lets this call take the flag and
      // drain, otherwise it returns at once.
      if (Interlocked.CompareExchange(ref myIsProcessSignalRunning, 1, 0) != 1)
      {
        while (!myIsClosed)
        {         
          var inputCommand = default(JetTuple<Command, string>);
          lock (myInputsAccess)
          {
            if (myInputs.Count > 0)
              inputCommand = myInputs.Dequeue();
          }

          // An empty queue leaves inputCommand at its default null, which ends the loop.
          if (inputCommand == null)
            break;

          UpdateAll();

          switch (inputCommand.A)
          {
            // Example: Captured "Load" gives Active [Load] and Maximum 1; Released "Load" moves it
            // to Paused; a second Captured moves it back; Completed removes it from both. Remove
            // drops only the first equal title.
            case Command.Captured:
              myActiveItems.Add(inputCommand.B);
              myPausedItems.Remove(inputCommand.B);
              Maximum = Math.Max(Maximum, myActiveItems.Count);
              break;
            case Command.Released:
              myActiveItems.Remove(inputCommand.B);
              myPausedItems.Add(inputCommand.B);
              break;
            case Command.Completed:
              myActiveItems.Remove(inputCommand.B);
              myPausedItems.Remove(inputCommand.B);
              break;
            case Command.Attached:
              break;
            default:
              throw new ArgumentOutOfRangeException();
          }
        }

        // Clears the flag so that the next posted call can drain again.
        Interlocked.Exchange(ref myIsProcessSignalRunning, 0);
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void UpdateAll()
    {
    }

    void Presentation.Interface.MainView.ITaskParallelizerDebugService.Start()
    {
      Show();
    }

    /// <summary>
    /// Called when the lifetime ends; Close raises Closing, so OnClosing detaches the handlers.
    /// </summary>
    public void Stop()
    {
      Close();
    }

    private void ResetButton_OnClick(object sender, RoutedEventArgs e)
    {
    }

    private void StartRoutineButton_OnClick(object sender, RoutedEventArgs e)
    {
      myDispatcherMonitor.StartRoutine();
    }

    private void PauseButton_OnClick(object sender, RoutedEventArgs e)
    {
      myDispatcherMonitor.Pause();
    }

    private void ResumeButton_OnClick(object sender, RoutedEventArgs e)
    {
      myDispatcherMonitor.Resume();
    }
  }
}
