// Stand-in for the maker's Racelogic.Core.Win library, which no registry serves: only the members
// this program calls, written from those calls. The online help is not rebuilt: its command opens
// nothing and says which page was asked for.
using System;
using System.Windows.Input;

namespace Racelogic.Core.Win
{
    /// <summary>
    /// An ICommand from execute and can-execute delegates, re-queried through CommandManager.
    /// </summary>
    public class RacelogicCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RacelogicCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => execute(parameter);
    }
}

namespace Racelogic.Core.MindTouch
{
    public static class MindTouchHelper
    {
        public static ICommand MindTouchLaunchCommand { get; } =
            new Win.RacelogicCommand(page => Console.WriteLine($"Online help is not available here; page asked for: {page}"));
    }
}
