/*
 * Checks a fixed uninstall registry entry for an expected version, and only if it matches, ends
 * the named processes and uninstalls the named product through WMI. The static _Status flag is
 * shared: detection sets it, and Main and the wait loop read it. Otherwise it just beeps.
 */
using Microsoft.Win32;
using System;
using System.Management;
using System.Diagnostics;
using System.Threading;

namespace FO62591
{
	class Program
	{
		private static bool _Status = false;
		private static string _szDisplayName = "WIN-911 Failover Utility";
		private static string _szDisplayVersion = "6.25.9.1";
		private static string _szProcessName = "TorbeTix.Failover.WPF";

		static void Main(string[] args)
		{
			DetectFO62591();
			if (_Status)
			{
				KillProcess(_szProcessName);
				RemoveFO62591();
				return;
			}
			Console.Beep(500, 500);
		}

		private static void DetectFO62591()
		{
			// A missing key or value yields null or the empty default, so the comparison fails.
			_Status = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{670A9AB3-4810-4686-A13E-D4F2E0C9375F}", "DisplayVersion", "") as string) == "6.25.9.1";
			if (_Status)
			{
				_szDisplayVersion = "6.25.9.1";
			   return;
			} else

			_szDisplayVersion = "";
		}

		public static void KillProcess(string name)
		{
		   Process[] processesByName = Process.GetProcessesByName(name);
		   for (int i = 0; i < processesByName.Length; i++)
		   {
			   Process process = processesByName[i];
			   // Waiting for each exit means the uninstall starts only after these processes are
			   // gone.
			   process.Kill();
			   process.WaitForExit();
		   }
		}

		public static void RemoveFO62591()
		{
			if (_Status)
			{
				InvokeUninstallProgram(_szDisplayName);
				// The wait lasts at most 24 × 1.1 s, about 26.4 s.
				for (int i = 0; _Status && i < 24; i++)
				{
					DetectFO62591();
					Thread.Sleep(1100);
					if (!_Status)
					{
						i = 24;
					}
				}
			}
		}
		private static void InvokeUninstallProgram(string programName)
		{
			// Escaping keeps the name inside the quoted WQL string literal.
			string escapedName = (programName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
			var searcher = new ManagementObjectSearcher(string.Format("SELECT * FROM Win32_Product WHERE Name = '{0}'", escapedName));

			foreach (ManagementObject product in searcher.Get())
			{
				if (product["Name"].ToString() == programName)
				{
					// A non-UInt32 or non-zero return counts as failure, and the program ends
					// with it.
					if (!(product.InvokeMethod("Uninstall", null) is UInt32 result)
						|| result != 0)
					{
						throw new Exception("Unable to uninstall a targeted component of WIN-911");
					}
					return;
				}
			}
		}
}
}
