/*
 * Declares native calls: InternetSetOption from wininet.dll, with the last Win32 error kept for
 * Marshal.GetLastWin32Error, and a COM service-provider interface whose QueryService returns its
 * HRESULT instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace OutputUtils
{
    internal static class NativeMethods
    {
        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        [ComImport]
        [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IOleServiceProvider
        {
            [PreserveSig]
            int QueryService([In] ref Guid guidService, [In] ref Guid riid, [MarshalAs(UnmanagedType.IDispatch)] out object ppvObject);
        }
    }
}
