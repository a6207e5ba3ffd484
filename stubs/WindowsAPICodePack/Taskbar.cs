/*
 * Stand-in for Microsoft.WindowsAPICodePack.Taskbar, which no registry serves: this machine has no Windows taskbar,
 * so IsPlatformSupported is false and the progress calls do nothing.
 */
using System;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public enum TaskbarProgressBarState { Normal }

    public sealed class TaskbarManager
    {
        public static bool IsPlatformSupported => false;

        public static TaskbarManager Instance { get; } = new TaskbarManager();

        public void SetProgressState(TaskbarProgressBarState state, IntPtr windowHandle)
        {
        }

        public void SetProgressValue(int currentValue, int maximumValue, IntPtr windowHandle)
        {
        }
    }
}
