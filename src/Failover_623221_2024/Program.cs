/*
 * Removes one specific installed version of a product when the registry shows it, and beeps if it
 * does not. Detect compares the uninstall entry's DisplayVersion with a fixed string and sets the
 * shared _Status flag, which Main and Remove read afterwards. On a match, the named process is
 * killed, and WMI is asked to uninstall the product by its display name. The registry is then
 * polled until the version no longer appears.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;
using Microsoft.Win32;

namespace Failover_623221_2024
{
    class Program
    {
        /// <summary>
        /// Only Detect writes this flag, so Detect must run before Main or Remove read it.
        /// </summary>
        static bool _Status = false;
        static string _szDisplayName = "WIN-911 Failover Utility";
        static string _szDisplayVersion = "6.23.22.1";
        static string _szProcessName = "TorbeTix.Failover.WPF";

        static void Main(string[] args)
        {
            Detect();

            if(true == _Status)
            {
                KillProcess(_szProcessName);
                Remove();
            }
            else
            {
                Console.Beep(500, 500);
            }
        }

        private static void Detect()
        {
            string szKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{C1D39641-FF10-49BB-8DE3-60221D424EE0}";
            // If the key or value is missing, the result is null or empty, so only an exact
            // version match sets _Status to true.
            string displayVersion = Registry.GetValue(szKey, "DisplayVersion", "") as string;
            _Status = displayVersion == "6.23.22.1";

            if (true == _Status)
            {
                _szDisplayVersion = "6.23.22.1";
            }
            else
            {
                _szDisplayVersion = "";
            }
        }

        // This method kill process by name  
        public static void KillProcess(string name)
        {
            Process[] processes = Process.GetProcessesByName(name);
            foreach (Process process in processes)
            {
                // Waiting for each process to exit means the uninstall starts only after the
                // process is gone.
                process.Kill();
                process.WaitForExit();
            }
        }

        public static void Remove()
        {
            if (true == _Status)
            {
                InvokeUninstallProgram(_szDisplayName);

                // Polls at most 24 times, sleeping 1.1 seconds after each check, which is about 26
                // seconds. It stops early once Detect no longer finds the version.
                for (int i = 0; _Status && i < 24; i++)
                {
                    Detect();
                    Thread.Sleep(1100);
                    if (false == _Status)
                    {
                        i = 24;
                    }
                }
            }
        }

        private static void InvokeUninstallProgram(string programName)
        {
            // Doubling backslashes and escaping single quotes keeps the name a valid WQL string
            // literal inside the quoted WHERE clause.
            string escapedName = (programName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using ManagementObjectSearcher MOS = new ManagementObjectSearcher($"SELECT * FROM Win32_Product WHERE Name = '{escapedName}'");
            using ManagementObjectCollection products = MOS.Get();
            foreach (ManagementObject mob in products)
            {
                //this is to get the Product name
                if (mob["Name"].ToString() == programName)
                {
                    //this is to call the uninstall method; WMI answers 0 for success. A failed
                    //uninstall ends the program with its error instead of waiting for an entry that stays.
                    if (0 == Convert.ToUInt32(mob.InvokeMethod("Uninstall", null)))
                    {
                        return;
                    }
                    throw new Exception("Unable to uninstall a targeted component of WIN-911");
                }
            }
        }
    }
}
