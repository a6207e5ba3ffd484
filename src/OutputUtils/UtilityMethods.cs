/*
 * Helpers for hosting browser content and naming uploads. One sets a process-wide native internet
 * option, one hooks a WebBrowser so its underlying COM browser is switched to silent mode after
 * each navigation, and one turns a file path into an upload name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace OutputUtils
{
    public static class UtilityMethods
    {
        public static void SuppressCookiePersistence(Window window)
        {
            // The option value must be passed by pointer, so an int is copied into COM-allocated
            // memory and freed as soon as the call returns.
            IntPtr optionPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));
            Marshal.StructureToPtr(3, optionPtr, true);
            NativeMethods.InternetSetOption(IntPtr.Zero, 81, optionPtr, 4); // a process-wide option: no handle
            Marshal.FreeCoTaskMem(optionPtr);
        }

        public static void SuppressScriptErrors(WebBrowser browser)
        {
            // The handler stays attached, so silent mode is applied again on every navigation of
            // this browser.
            browser.Navigated += OnScriptSuppressedBrowserNavigated;
        }

        private static void OnScriptSuppressedBrowserNavigated(object sender, NavigationEventArgs e)
        {
            if (sender is WebBrowser browser && browser.Document is NativeMethods.IOleServiceProvider serviceProvider)
            {
                Guid IID_IWebBrowserApp = new Guid("0002DF05-0000-0000-C000-000000000046");
                Guid IID_IWebBrowser2 = new Guid("D30C1661-CDAF-11d0-8A3E-00C04FC9E26E");
                serviceProvider.QueryService(ref IID_IWebBrowserApp, ref IID_IWebBrowser2, out var webBrowser2);

                webBrowser2?.GetType().InvokeMember(
                    "Silent",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.PutDispProperty,
                    null, webBrowser2, new object[] { true });
            }
        }

        public static string GetUploadFileName(string filePath)
        {
            var name = Path.GetFileNameWithoutExtension(filePath);
            // GetTempPath ends with a separator but GetDirectoryName does not, so a backslash is
            // appended before comparing.
            var isFromPlayer = Path.GetDirectoryName(filePath) + "\\" == Path.GetTempPath();

            if (!Guid.TryParse(name, out var _) && !isFromPlayer)
            {
                return name; // If it's Guid or from a temp folder then we want to replace it with the date
            }
            var fileInfo = new FileInfo(filePath);
            // The format quotes its separators, giving date fields joined by hyphens, an
            // underscore, then time fields joined by hyphens.
            return fileInfo.CreationTime.ToString("yyyy'-'MM'-'dd'_'HH'-'mm'-'ss");
        }
    }
}
