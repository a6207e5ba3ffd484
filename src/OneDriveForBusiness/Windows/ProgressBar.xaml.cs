/*
 * A progress window with a bar, an item count and a cancel button, mirrored on the taskbar button
 * where Windows supports it. On load it removes the system menu, which also removes the close
 * button from the title bar. Its Cancel event is the Click event of the cancel button. COM errors
 * from the taskbar are ignored.
 */
using Microsoft.WindowsAPICodePack.Taskbar;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
namespace OneDriveForBusiness.Windows
{
    public partial class ProgressBar
    {
        private readonly int _totalItems;
        private IntPtr _handle;
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public event RoutedEventHandler Cancel
        {
            add { CancelButton.Click += value; }
            remove { CancelButton.Click -= value; }
        }

        public ProgressBar(int totalItems)
        {
            InitializeComponent();
            _totalItems = totalItems;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _handle = new WindowInteropHelper(this).Handle;
            // Clears WS_SYSMENU from the window's current style bits and keeps the others.
            SetWindowLong(_handle, GWL_STYLE, GetWindowLong(_handle, GWL_STYLE) & ~WS_SYSMENU);

            if (TaskbarManager.IsPlatformSupported)
            {
                try
                {
                    TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Normal, _handle);
                }
                catch (COMException) { }
            }
        }

        /// <summary>
        /// progress is a percent from 0 to 100, matching the taskbar maximum of 100. _handle stays
        /// zero until the window has loaded.
        /// </summary>
        public void ReportProgress(int progress)
        {
            ProgressBarControl.Value = progress;

            if (TaskbarManager.IsPlatformSupported)
            {
                try
                {
                    TaskbarManager.Instance.SetProgressValue(progress, 100, _handle);
                }
                catch (COMException) { }
            }
        }

        public void UpdateCountLabel(int itemNumber)
        {
            // For example, item 2 of 5 shows as "2/5".
            CountLabel.Text = $"{itemNumber}/{_totalItems}";
        }
    }
}
