/*
 * Wraps the WinINet URL cache functions to list, check and delete cookie entries, whose names look
 * like "Cookie:user@host/". GetAll walks the cache with a size-query-then-fetch pattern for each
 * entry, reusing one unmanaged buffer. Exist scans that full list for a case-insensitive match,
 * and Delete removes one entry by name.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SamlAuthWB
{
    static class UrlCookies
    {
        const int ERROR_INSUFFICIENT_BUFFER = 122;
        public static string[] GetAll()
        {
            List<string> cookies = new List<string>();

            uint size = 0;
            // A call with no buffer only reports the required size in size.
            Windows.Api.FindFirstUrlCacheEntryW("Cookie:", IntPtr.Zero, ref size);

            var entryPtr = Marshal.AllocHGlobal((int)size);
            var handle = Windows.Api.FindFirstUrlCacheEntryW("Cookie:", entryPtr, ref size);
            if (handle == IntPtr.Zero)
            {
                Marshal.FreeHGlobal(entryPtr);
                return cookies.ToArray();
            }

            do
            {
                var entry = (Windows.Api.INTERNET_CACHE_ENTRY_INFOW)Marshal.PtrToStructure(
                                entryPtr,
                                typeof(Windows.Api.INTERNET_CACHE_ENTRY_INFOW));
                var name = Marshal.PtrToStringUni(entry.lpszSourceUrlName);
                cookies.Add(name);
                size = 0;
                // Queries the next entry's size, grows the same buffer, and then the loop
                // condition fetches that entry; the loop ends when no entry is returned.
                Windows.Api.FindNextUrlCacheEntryW(handle, IntPtr.Zero, ref size);
                entryPtr = Marshal.ReAllocHGlobal(entryPtr, (IntPtr)size);
            } while (Windows.Api.FindNextUrlCacheEntryW(handle, entryPtr, ref size));

            Windows.Api.FindCloseUrlCache(handle);
            Marshal.FreeHGlobal(entryPtr);
            return cookies.ToArray();
        }

        public static bool Exist(string name)
        {
            var cookies = GetAll();
            foreach (var cookie in cookies)
            {
                // The whole cache is re-read on each call and names are compared lowercased, so
                // "Cookie:U@Host/" matches "cookie:u@host/".
                if (cookie.ToLower() == name.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Delete(string name)
        {
            Log.Write("delete {0}", name);
            // Returns the API's success flag.
            return Windows.Api.DeleteUrlCacheEntry(name);
        }
    }
}
