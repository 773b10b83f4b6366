/*
 * Static helpers for the interop classes: bringing an Office window forward, reading typed values
 * from a ValueSet without throwing, and releasing COM wrappers.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation.Collections;

namespace Office.interop.console
{


    public class InteropHelper
    {

        const int SWP_NOSIZE = 0x1;
        const int SWP_NOMOVE = 0x2;
        const int HWND_TOP = 0;

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);

        /// <summary>
        /// HWND_TOP puts the window at the top of the Z order without making it always-on-top. The
        /// two flags keep its size and position, so the zero coordinates are ignored.
        /// </summary>
        public static bool SetWindowToTopmost(int hWind)
        {
            return SetWindowPos(
                new IntPtr(hWind),
                new IntPtr(HWND_TOP),
                0, 0, 0, 0,
                SWP_NOSIZE | SWP_NOMOVE);
        }

        /// <summary>
        /// Returns null for a null set or a missing key. It also returns null on any exception,
        /// such as a stored null whose ToString fails.
        /// </summary>
        public static string GetStringValue(string key, ValueSet set)
        {   
            try
            {
                if (set != null && set.ContainsKey(key))
                {
                    object setObject;
                    if (set.TryGetValue(key, out setObject))
                    {
                        return setObject.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                
            }
            return null;
        }

        /// <summary>
        /// Boolean.Parse accepts "true" or "False" in any case. Other text, such as "1", throws,
        /// and the exception is swallowed, giving false.
        /// </summary>
        public static bool GetBooleanValue(string key, ValueSet set)
        {
            try
            {
                if (set != null && set.ContainsKey(key))
                {
                    object setObject;
                    if (set.TryGetValue(key, out setObject))
                    {
                        return Boolean.Parse(setObject.ToString());
                    }
                }
            } catch (Exception ex)
            {

            }
            return false;
        }

        public static void Release(object o)
        {
            try
            {
                // Releases until the reference count reaches zero, so no runtime wrapper holds the
                // Office object. A non-COM argument throws, and that is ignored.
                while (Marshal.ReleaseComObject(o) > 0) { }
            }
            catch (Exception) { }
        }
    }
}
