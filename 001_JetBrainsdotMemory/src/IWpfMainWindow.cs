/*
 * Extends the main-window contract with a WPF window property, status bar and content setters, and
 * a Win32 handle.
 */
using System.Windows;
using System.Windows.Forms;
using JetBrains.DataFlow;
using JetBrains.UI.Application;

namespace JetBrains.dotMemory
{
  public interface IWpfMainWindow : IMainWindow, IWin32Window
  {
    IProperty<Window> Window { get; }
    void SetStatusBar(object statusBar);
    void SetContent(object content);
  }
}
