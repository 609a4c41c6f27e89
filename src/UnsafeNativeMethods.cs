/*
 * Declares a P/Invoke to kernel32's FreeConsole, which detaches the process from its console.
 */
using System.Runtime.InteropServices;

namespace FileAccessNativeMessaging
{
    static class UnsafeNativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int FreeConsole();
    }
}
