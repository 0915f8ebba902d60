using System;
using System.IO;
using System.Xml;
using System.Diagnostics;

namespace EdgeExport
{
	public class Utilities
	{
		public static string GetFullIconPath(string partialPath)
		{
			return Path.Combine(Environment.ExpandEnvironmentVariables(@"%USERPROFILE%\AppData\Local\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\MicrosoftEdge\User\Default\DataStore"), partialPath);
		}

		public static string GetFullIconPath(string databasePath, string partialPath)
		{
			// Something like: "%USERPROFILE%\AppData\Local\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\MicrosoftEdge\User\Default\DataStore"
			string path = "";

			// Returns an empty string when either argument is null or empty.
			if(!string.IsNullOrEmpty(databasePath) && !string.IsNullOrEmpty(partialPath))
			{
				// Strip off the last five path components
				int index = databasePath.Length - 1;

				// Each pass finds a backslash and steps past it, removing one trailing component.
				// For "...\DataStore\Data\nouser1\120712-0049\DBStore\spartan.edb", five passes
				// leave "...\DataStore".
				for(int i = 0; i < 5; i++)
				{
					// Search backwards for the first \
					index = databasePath.LastIndexOf(@"\", index);
					if(index <= 0)
					{
						// No more \'s found
						break;
					}
					--index;
				}

				// With fewer than five separators, databasePath is combined unchanged.
				if(index > 0)
				{
					// The increment keeps the found backslash in the result.
					databasePath = databasePath.Remove(++index);
					if(!databasePath.EndsWith(@"\"))
					{
						databasePath += @"\";
					}
				}

				path = Path.Combine(databasePath, partialPath);
			}

			return path;
		}

		public static bool IsEdgeRunning()
		{
			bool alreadyRunning = false;
			// A missing manifest yields 0.0.0, which fails the version 42 check below.
			Version version = GetEdgeVersion();
			var localProcess = Process.GetCurrentProcess();
			foreach(var process in Process.GetProcessesByName("MicrosoftEdge"))
			{
				if(process.SessionId == localProcess.SessionId)
				{
					if((!String.IsNullOrEmpty(process.MainWindowTitle)) && version.Major >= 42)
					{
						int extraProcesses = 0;
						foreach(var contentProcess in Process.GetProcessesByName("MicrosoftEdgeCP"))
						{
							if(contentProcess.SessionId == localProcess.SessionId)
							{
								++extraProcesses;
							}
						}

						// With at most two content processes in this session, the browser is
						// killed here and false is returned.
						if(extraProcesses <= 2)
						{
							process.Kill();
							process.WaitForExit(500);
							alreadyRunning = false;
							break;
						}
					}
					alreadyRunning = true;
				}
			}
			return alreadyRunning;
		}

		public static void KillEdge()
		{
			var localProcess = Process.GetCurrentProcess();
			foreach(var process in Process.GetProcessesByName("MicrosoftEdge"))
			{
				if(process.SessionId == localProcess.SessionId)
				{
					process.Kill();
					process.WaitForExit(500);
					break;
				}
			}
		}

		public static Version GetEdgeVersion()
		{
			string version = "0.0.0";
			string manifestPath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AppxManifest.xml");
			if(File.Exists(manifestPath))
			{
				using(XmlReader reader = XmlReader.Create(manifestPath))
				{
					reader.ReadToFollowing("Identity");
					reader.MoveToAttribute("Version");
					version = reader.Value;
				}
			}
			return new Version(version);
		}

		/// <summary>
		/// 116444736000000000 ticks is 1970-01-01 UTC, which gives 0. The local conversion is
		/// undone by ToUniversalTime.
		/// </summary>
		public static long ToEpoch(long longDate)
		{
			// Date is represented as the duration from 1/1/1601 (UTC), in 100-nanosecond ticks.
			DateTime dateTime = DateTime.FromFileTime(longDate).ToLocalTime();

			// Let's convert this to epoch format
			DateTime origin = new DateTime(1970, 1, 1);
			TimeSpan diff = dateTime.ToUniversalTime() - origin;
			return (long)diff.TotalSeconds;
		}
	}
}
