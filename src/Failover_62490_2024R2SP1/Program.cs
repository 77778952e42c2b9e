using System;
using System.Management;
using Microsoft.Win32;

namespace Failover_62490_2024R2SP1
{
    class Program
    {
        private static Boolean _Status = false;
        private static String _szDisplayName = "WIN-911 Failover Utility";
        private static String _szDisplayVersion = "6.24.9.0";
        private static String _szProcessName = "TorbeTix.Failover.WPF";

        static void Main(string[] args)
        {
            Detect();
            if (_Status)
            {
                // The utility is stopped before removal so the uninstall does not run against a
                // live process.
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
            // A missing key or value, or a non-string value, gives null through the cast, so
            // detection is false.
            _Status = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{7DAFBEC1-219F-43B7-998A-41E137EA9124}", @"DisplayVersion", @"") as String == "6.24.9.0");
            if (_Status)
            {
                _szDisplayVersion = "6.24.9.0";
            }
            else
            {
                _szDisplayVersion = "";
            }
        }

        public static void KillProcess(String name)
        {
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(name);
            foreach (System.Diagnostics.Process proc in processes)
            {
                proc.Kill();
                // Waiting for exit means the process is gone before the uninstall starts.
                proc.WaitForExit();
            }
        }

        public static void Remove()
        {
            if (_Status)
            {
                InvokeUninstallProgram(_szDisplayName);
                // Up to 24 passes of 1100 ms each, about 26.4 seconds, ending early once the
                // registry no longer reports the version.
                for (int i=0; _Status && i < 24; i++)
                {
                 // Re-reading the registry each pass clears the flag once the uninstall entry is
                 // gone.
                 Detect(); //Prevent locking us in an invalid situation if the previous try of the uninstall didn't work
                 System.Threading.Thread.Sleep(1100); //at most wait 26 seconds
                 if (!_Status) { i = 24; }
                }
            }
        }
        static void InvokeUninstallProgram(string programName)
        {
            // Backslashes and single quotes are escaped so the name stays a valid WQL string
            // literal.
            ManagementObjectSearcher objMOS = new ManagementObjectSearcher(
                String.Format("SELECT * FROM Win32_Product WHERE Name = '{0}'", programName.Replace("\\", "\\\\").Replace("'", "\\'")));

            // Since there should be exactly one program with a given name
            // execute the uninstall method of the first element in the collection returned by the query
            foreach (ManagementObject objManagementObject in objMOS.Get())
            {
                // It's possible that the program found does not match the programName exactly, e.g.
                // programName is "Messenger" but found programName is "Windows Messenger".
                // Hence make sure that found programName maches programName before uninstalling
                // Only an exact name match is uninstalled, because the query result is
                // compared again here.
                if (objManagementObject["Name"].ToString() == programName)
                {
                    // WMI answers 0 for a successful uninstall; a failure ends the program with
                    // its error instead of leaving the wait loop to wait for an entry that stays.
                    if (0 == Convert.ToUInt32(objManagementObject.InvokeMethod("Uninstall", null)))
                    {
                        return;
                    }
                    else
                    {
                        throw new Exception("Unable to uninstall a targeted component of WIN-911");
                    }
                }
            }
        }
    }
}
