/*
 * Wraps two desktop tasks: letting the user choose where a copy of a file is saved through a save
 * dialog, and flashing a window through a native call to draw the user's attention. The two static
 * methods share no state and can be called in any order.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace OutputUtils
{
    public static class OfficeCommon
    {
        #region Upload and Share

        public static bool SaveFileForLinking(string originalFile, string defaultSaveLocation, out string newFile, out string fileSaveLocation)
        {
            string ext = Path.GetExtension(originalFile);
            
            SaveFileDialog saveDlg = new SaveFileDialog
            {
                FileName = Path.GetFileName(originalFile),
                DefaultExt = ext,
                Filter = "Image Files (*.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg;*.png;*.gif;*.tiff",
                InitialDirectory = defaultSaveLocation,
                AddExtension = true,
                OverwritePrompt = true,
            };

            // ShowDialog returns a nullable bool, so only an explicit true copies the file. A
            // cancelled or closed dialog leaves both outs equal to the inputs, so callers can use
            // them either way.
            if (saveDlg.ShowDialog() == true)
            {
                newFile = saveDlg.FileName;
                fileSaveLocation = Directory.GetParent(newFile).FullName;
                // Overwriting is allowed here because the dialog has already asked the user to
                // confirm replacing an existing file.
                File.Copy(originalFile, newFile, true);

                return true;
            }
            fileSaveLocation = defaultSaveLocation;
            newFile = originalFile;
            return false;
        }

        public static void FlashWindow(IntPtr windowHandle)
        {
            // Flash the window to bring awareness
            NativeMethods.FLASHWINFO fInfo = new NativeMethods.FLASHWINFO
            {
                uCount = 3,
                dwFlags = 0x00000002 | 0x00000001,
                hwnd = windowHandle,
                dwTimeout = 0
            };

            // cbSize is filled in only after the struct is built, because Marshal.SizeOf measures
            // the whole struct and the native call expects that size in it.
            fInfo.cbSize = (uint)Marshal.SizeOf(fInfo);
            NativeMethods.FlashWindowEx(ref fInfo);
        }

        #endregion
    }
}
