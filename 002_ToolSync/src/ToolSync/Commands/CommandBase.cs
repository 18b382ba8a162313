/*
 * Base for commands that can always run unless a subclass overrides CanExecute; subclasses call
 * OnCanExecuteChanged so bound controls query it again.
 */
using System;
using System.Windows.Input;

namespace ToolSync.Commands
{
    public abstract class CommandBase : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public virtual bool CanExecute(object parameter)
        {
            return true;
        }

        public abstract void Execute(object parameter);

        public void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }
    }
}
