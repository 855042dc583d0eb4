/*
 * Declares the Win32 constants, the URL cache entry layout and the P/Invoke entry points the
 * program calls. They fall in three groups: kernel32 for the tick count and debugger output,
 * wininet for walking and deleting URL cache entries, and user32 for finding a window and pressing
 * a dialog button.
 */
using System;
using System.Runtime.InteropServices;

namespace SamlAuthWB.Windows
{
    static class Api
    {
        public enum DialogBoxCommand
        {
            /// <summary>
            /// Standard control ID of a dialog's OK button; pass it to GetDlgItem to get that
            /// button's window handle.
            /// </summary>
            IDOK = 1
        }

        public enum WindowMessage : uint
        {
            /// <summary>
            /// Sent with SendMessage to a button's handle, this makes the button act as if the user
            /// had clicked it.
            /// </summary>
            BM_CLICK = 0x00F5
        }

        /// <summary>
        /// Sequential layout keeps the native field order that wininet fills in. The string fields
        /// are pointers into the buffer handed to the Find calls, so they stay valid only while
        /// that buffer lives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct INTERNET_CACHE_ENTRY_INFOW
        {
            public uint dwStructSize;
            public IntPtr lpszSourceUrlName;
            public IntPtr lpszLocalFileName;
            public uint CacheEntryType;
            public uint dwUseCount;
            public uint dwHitRate;
            public uint dwSizeLow;
            public uint dwSizeHigh;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastModifiedTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ExpireTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastSyncTime;
            public IntPtr lpHeaderInfo;
            public uint dwHeaderInfoSize;
            public IntPtr lpszFileExtension;
            public uint dwExemptDelta;
        }

        [DllImport("kernel32.dll")]
        public static extern ulong GetTickCount64();

        [DllImport("kernel32.dll", EntryPoint = "OutputDebugStringW", CharSet = CharSet.Unicode)]
        public static extern void OutputDebugString(string lpOutputString);

        /// <summary>
        /// To size the buffer, call once with IntPtr.Zero and a size of 0; the call fails and sets
        /// the size to the bytes needed. Allocate that much and call again. A non-zero handle must
        /// be passed to FindNextUrlCacheEntryW and closed with FindCloseUrlCache.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindFirstUrlCacheEntryW(string lpszUrlSearchPattern, IntPtr lpFirstCacheEntryInfo, ref uint lpcbCacheEntryInfo);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode)]
        public static extern bool FindNextUrlCacheEntryW(IntPtr hEnumHandle, IntPtr lpNextCacheEntryInfo, ref uint lpcbCacheEntryInfo);

        [DllImport("wininet.dll")]
        public static extern bool FindCloseUrlCache(IntPtr hEnumHandle);

        [DllImport("wininet.dll", EntryPoint = "DeleteUrlCacheEntryW", CharSet = CharSet.Unicode)]
        public static extern bool DeleteUrlCacheEntry(string lpszUrlName);

        [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        /// <summary>
        /// Returns the owning thread ID; the process ID comes back through the out parameter, so a
        /// window can be matched to a process.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    }
}
