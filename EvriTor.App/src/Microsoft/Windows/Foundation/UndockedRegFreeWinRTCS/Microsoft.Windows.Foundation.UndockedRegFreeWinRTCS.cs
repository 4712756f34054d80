/*
 * Binds one export of Microsoft.WindowsAppRuntime.dll through P/Invoke for managed callers.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling makes the runtime look up only this exact export name.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
