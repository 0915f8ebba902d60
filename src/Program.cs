using System;
using System.IO;
using System.Data;
using System.Security;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EdgeExport
{
	static class Program
	{
		// A P/Invoke for detaching the process from its Console window.
		[DllImport("kernel32")]
		private static extern bool FreeConsole();

		[STAThread]
		static int Main(string[] args)
		{
			bool silent = false;

			string inputPath       = Environment.ExpandEnvironmentVariables(@"%USERPROFILE%\AppData\Local\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\MicrosoftEdge\User\Default\DataStore\Data\nouser1\120712-0049\DBStore\spartan.edb");
			string outputPath      = @"";

			// Any argument switches to console mode. With none, the program opens the window
			// instead.
			if(args.Length > 0)
			{
				// Options are handled in order, so /silent only hides errors in arguments that
				// come after it.
				foreach(string arg in args)
				{
					// The split is limited to two parts so a drive colon stays in the value:
					// "/input:C:\a.edb" gives "/input" and "C:\a.edb".
					string[] options = arg.Split(new char[] { ':' }, 2);

					switch(options[0].ToLower())
					{
						case "/silent":
							silent = true;
							break;
						case "/input":
							if(options.Length == 2)
							{
								inputPath = Environment.ExpandEnvironmentVariables(options[1].Trim());
							}
							else
							{
								if(!silent) Console.Error.WriteLine("Error: Could not parse the input parameter '{0}'\nUsage: EdgeExport [/silent] [/input:PathToESE] /output:PathToHTML", arg);
								return 1;
							}
							break;
						case "/output":
							if(options.Length == 2)
							{
								outputPath = Environment.ExpandEnvironmentVariables(options[1].Trim());
							}
							else
							{
								if(!silent) Console.Error.WriteLine("Error: Could not parse the output parameter '{0}'\nUsage: EdgeExport [/silent] [/input:PathToESE] /output:PathToHTML", arg);
								return 1;
							}
							break;
						default:
							if(!silent) Console.Error.WriteLine("Error: Invalid parameter '{0}'\nUsage: EdgeExport [/silent] [/input:PathToESE] /output:PathToHTML", arg);
							return 1;
					}
				}

				if(!silent)
				{
					var versionInfo = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
					Console.WriteLine("EdgeExport v{0}", versionInfo);
					Console.WriteLine("Starting: " + DateTime.Now.ToString());
				}

				// The default profile path is used when /input is not given. The file must already
				// exist.
				if(String.IsNullOrEmpty(inputPath) || (!File.Exists(inputPath)))
				{
					if(!silent) Console.Error.WriteLine("Error: Missing/Invalid inputPath value");
					return 1;
				}

				// The output path has no default, so /output is required.
				if(string.IsNullOrEmpty(outputPath))
				{
					if(!silent) Console.Error.WriteLine("Error: Invalid outputPath value");
					return 1;
				}

				// Kill Edge
				if(Utilities.IsEdgeRunning())
				{
					if(!silent) Console.Error.WriteLine("Note: Killing Edge process");
					Utilities.KillEdge();
				}

				try
				{
					Database _DB = new Database();
					_DB.Load(inputPath);
					using(StreamWriter outputFile = new StreamWriter(outputPath))
					{
						_DB.ExportHTML(outputFile);
					}
					if(!silent)
					{
						Console.WriteLine("Export Complete");
						Console.WriteLine("Ending: " + DateTime.Now.ToString());
					}
				}
				catch(DataException e)
				{
					if(!silent)Console.Error.WriteLine("Error: There has been a database change, please upgrade to the latest version: " + e.Message);
					return 1;
				}
				catch(Exception e)
				{
					if(!silent)Console.Error.WriteLine("Error: Export Failed: " + e.Message);
					return 1;
				}
			}
			else
			{
				// Detaching from the console keeps a console window from staying open behind the
				// form.
				FreeConsole();
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new fmMain());
			}
			return 0;
		}
	}
}
