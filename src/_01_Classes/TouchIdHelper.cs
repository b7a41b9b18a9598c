/*
 * Both methods start the Mimenex executable under 00_Assets/Helper in the application's base
 * directory, passing either check or auth, wait for it to exit, and return true only when its exit
 * code is 0.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace QuaroDor._01_Classes
{
    public static class TouchIdHelper
    {
        public static bool IsTouchIdSupported()
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "00_Assets", "Helper", "Mimenex");
                using var p = new Process();
                p.StartInfo = new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = "check",
                    UseShellExecute = false,
                };
                p.Start();
                // WaitForExit has no timeout, so the calling thread stays blocked for as long as
                // the helper runs.
                p.WaitForExit();
                return p.ExitCode == 0;
            }
            catch  { return false; }
        }

        public static bool Authenticate()
        {
            // Any exception here, such as a missing or non-executable file, is caught below and
            // reported as false.
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "00_Assets", "Helper", "Mimenex");
                using var p = new Process();
                p.StartInfo = new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = "auth",
                    UseShellExecute = false,
                };
                p.Start();
                p.WaitForExit();
                return p.ExitCode == 0;
            }
            catch  { return false; }
        }

    }
}
