/*
 * Checks a registry uninstall entry for one exact installed version. When that version is found,
 * it stops the named running processes, uninstalls the product through WMI and then polls until
 * the entry disappears; otherwise it only beeps. The static _Status flag links the steps:
 * detection sets it, and Main and the removal loop read it.
 */
using System;
using System.Management;
using Microsoft.Win32;
using System.Diagnostics;

namespace FO62430
{
    internal class Program
    {
        static void Main(string[] args)
        {
            DetectFO62430();
            if (_Status)
            {
                KillProcess(_szProcessName);
                RemoveFO62430();
            }
            else Console.Beep(500, 500);
        }

        static void DetectFO62430()
        {
            // An absent key, an absent value or any other version makes the comparison false.
            _Status = (Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{65CDF615-C8F6-4EE8-B7B3-8C9BCE57C5DE}", "DisplayVersion", "") as string == "6.24.3.0");
            if (_Status) _szDisplayVersion = "6.24.3.0";
            else _szDisplayVersion = "";
        }

        static bool _Status = false;
        static string _szDisplayName = "WIN-911 Failover Utility";
        static string _szDisplayVersion = "6.24.3.0";
        static string _szProcessName = "TorbeTix.Failover.WPF";
        public static void KillProcess(string name)
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                p.Kill();
                // Waiting for each exit means no matching process is still running when the
                // uninstall starts.
                p.WaitForExit();
            }
        }

        public static void RemoveFO62430()
        {
            if (_Status)
            {
                InvokeUninstallProgram(_szDisplayName);
                
                // Polls at most 24 times, 1.1 s apart (about 26 s), and stops early once detection
                // reports the entry gone.
                for (int iIndex = 0; (iIndex <= 23) && _Status; iIndex++)
                {
                    DetectFO62430();
                    System.Threading.Thread.Sleep(1100);
                    if (!_Status) iIndex = 24;
                }
            }
        }

        static void InvokeUninstallProgram(string programName)
        {
            // Escaping backslashes and single quotes keeps the name valid inside the quoted WQL
            // literal.
            string escapedName = (programName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            ManagementObjectSearcher objMOS = new ManagementObjectSearcher(string.Format("SELECT * FROM Win32_Product WHERE Name = '{0}'", escapedName));
            foreach (ManagementObject mo in objMOS.Get())
            {
                if (mo["Name"].ToString() == programName)
                {
                    // WMI answers 0 for a successful uninstall; a failure ends the program with its error.
                    if (0 == Convert.ToUInt32(mo.InvokeMethod("Uninstall", null)))
                        return;
                    else
                        throw new Exception("Unable to uninstall a targeted component of WIN-911");
                }
            }
        }
    }
}
