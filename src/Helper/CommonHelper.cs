/*
 * Checks whether any running process on the machine has a given name.
 */
using System;

namespace elkcollect.Helper
{
    public static class CommonHelper
    {
        public static bool FindProcess(string name)
        {
            System.Diagnostics.Process[] pp = System.Diagnostics.Process.GetProcesses();
            foreach (var proc in pp)
            {
                // The match is exact and case-sensitive, and a process whose name can't be read,
                // such as one that has exited, is skipped rather than ending the scan.
                try
                {
                    if (proc.ProcessName.Equals(name))
                    {
                        return true;
                    }
                }
                catch { }
            }

            return false;


        }
    }
}
