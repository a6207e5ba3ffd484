using System;
using System.Linq;
using System.Windows;

namespace OutputUtils
{
    internal static class ExtensionMethods
    {
        public static bool IsType<T>(this Exception ex) where T : Exception
        {
            if (ex is T) return true;

            return (ex as AggregateException)?.InnerExceptions?.Any(x => x is T) == true;
        }
        public static bool MeetsCriteria(this Exception ex, Func<Exception, bool> criteria)
        {
            if (criteria?.Invoke(ex) == true) return true;

            return (ex as AggregateException)?.InnerExceptions?.Any(criteria) == true;
        }

        /// <summary>
        /// Brings a given Window to the foreground.
        /// </summary>
        /// <param name="window"></param>
        public static void ForegroundAndActivate(this Window window)
        {
            if (!window.Dispatcher.CheckAccess())
            {
                window.Dispatcher.Invoke(() => window.ForegroundAndActivate());
                return;
            }

            window.Activate();

            //Force dialogue to the top of the Z-Order, so it's certain to be visible.
            window.Topmost = true;
            window.Topmost = false;

            window.Focus(); //Put the keyboard focus inside the window.
        }
    }
}
