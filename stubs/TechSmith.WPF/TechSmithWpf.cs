/*
 * Stand-in for the TechSmith.WPF library, which can't be had: the command and the error box this plug-in calls.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TechSmith.WPF
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute(parameter);
    }

    public static class ErrorMessageBox
    {
        public static void ShowMessageBox(string header, string message, string details)
        {
            var text = string.IsNullOrEmpty(details) ? message : message + Environment.NewLine + Environment.NewLine + details;
            MessageBox.Show(text, header, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
