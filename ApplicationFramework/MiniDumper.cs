// Written for 001 (named by NTApplication, not found in the sources): on an unhandled exception it
// writes a minidump of the process to the temp folder through dbghelp's MiniDumpWriteDump (Windows).
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using BrinoZo.IO;

namespace ApplicationFramework
{
    public static class MiniDumper
    {
        private const uint MiniDumpNormal = 0;

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeFileHandle hFile, uint dumpType,
            IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        public static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            using (var process = Process.GetCurrentProcess())
            {
                var path = Path.Combine(TempUtils.GetTempPath(), TempUtils.InsertTimestamp(process.ProcessName + ".dmp", DateTime.Now));
                using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    MiniDumpWriteDump(process.Handle, (uint)process.Id, file.SafeFileHandle, MiniDumpNormal, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }
    }
}
