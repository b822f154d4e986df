/*
 * Base class for commands: subclasses supply Execute, and may override CanExecute (default true)
 * and KeyGesture (default none).
 */
using System;
using System.Windows.Input;

namespace ELM.View
{
  public abstract class UICommand : ICommand
  {
    public abstract void Execute(object? parameter);
    public virtual bool CanExecute(object? parameter) { return true; }
    /// <summary>
    /// Handlers are attached to CommandManager.RequerySuggested, so WPF re-queries CanExecute by
    /// itself and subclasses never raise this event.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
      add { CommandManager.RequerySuggested += value; }
      remove { CommandManager.RequerySuggested -= value; }
    }
    public virtual KeyGesture? KeyGesture { get { return null; } }
  }
}
