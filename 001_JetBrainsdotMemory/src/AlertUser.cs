/*
 * Shows message boxes on the main window's dispatcher thread. Alert blocks until the user answers
 * and returns the choice; AlertAsync queues the box and passes the answer to an optional callback.
 */
using System;
using Analytics.BLL.Interface;
using JetBrains.Annotations;
using JetBrains.dotMemory.BL;
using JetBrains.Interop.WinApi;
using JetBrains.Util;

namespace JetBrains.dotMemory
{
  [UsedImplicitly]
  public class AlertUser : IAlertUser
  {
    private readonly IWpfMainWindow myMainWindow;

    public AlertUser(IWpfMainWindow mainWindow)
    {
      myMainWindow = mainWindow;
    }

    public DialogBoxCommandId Alert(string message, MbButton buttons, MbIcon icon)
    {
      var dispatcher = myMainWindow.Window.Value.Dispatcher;

      // On the UI thread the box is shown directly; from any other thread, Invoke blocks the
      // caller until the user closes the box.
      return dispatcher.CheckAccess()
        ? MessageBox.ShowMessageBox(message, buttons, icon)
        : (DialogBoxCommandId) dispatcher.Invoke(() => MessageBox.ShowMessageBox(message, buttons, icon));
    }

    public void AlertAsync(string message, MbButton buttons, MbIcon icon, Action<DialogBoxCommandId> resultCallback = null)
    {
      var dispatcher = myMainWindow.Window.Value.Dispatcher;

      dispatcher.BeginInvoke((Action) (() =>
      {
        var result = MessageBox.ShowMessageBox(message, buttons, icon);
        // The callback is started with delegate BeginInvoke, so it does not run on the dispatcher
        // thread; EndInvoke completes that call.
        if (resultCallback != null)
          resultCallback.BeginInvoke(result, resultCallbackResult =>
          {
            resultCallback.EndInvoke(resultCallbackResult);
          }, null);
      }));
    }
  }
}
