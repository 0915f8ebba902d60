using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace EdgeExport.Tests
{
	public class ExportTests
	{
		private static readonly string Folder = Path.Combine(Path.GetTempPath(), "EdgeExportTests");
		private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EdgeExport.exe");

		private static readonly string[] Expected =
		{
			"<!DOCTYPE NETSCAPE-Bookmark-file-1>",
			"<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">",
			"<TITLE>Bookmarks</TITLE>",
			"<H1>Bookmarks</H1>",
			"<DL><p>",
			"<DT><H3 ADD_DATE=\"1\">_Favorites_Bar_</H3>",
			"<DL><p>",
			"<DT><A HREF=\"a\" ADD_DATE=\"1\" ICON=\"data:image/png;base64,aWNvbg==\">A &amp; B</A>",
			"<DT><A HREF=\"b?x&amp;y\" ADD_DATE=\"1\">B</A>",
			"</DL><p>",
			"<DT><A HREF=\"c\" ADD_DATE=\"1\">C</A>",
			"</DL><p>",
		};

		// A stand-in database with an icon, its path as Windows writes it.
		private static string MakeDatabase(string name, string titleColumn)
		{
			// This is the same folder layout below DataStore as the default Edge path, so the
			// favicon in DataStore/Favicons is found for row A.
			string dataStore = Path.Combine(Folder, name, "DataStore"), db = dataStore + "/Data/nouser1/120712-0049/DBStore/spartan.edb";
			Directory.CreateDirectory(Path.GetDirectoryName(db));
			Directory.CreateDirectory(dataStore + "/Favicons");
			File.WriteAllText(dataStore + "/Favicons/a.png", "icon");
			// Start from an empty file on every run.
			File.Delete(db);
			// bar is a 16-byte blob of 0x11 bytes, used as the folder's ItemId and as the ParentId
			// of A and B.
			string bar = "X'" + new string('1', 32) + "', ", date = ", 116444736010000000, ";
			// The deleted D is dropped. The folder (order 1) and C (order 3), whose parents match
			// no folder, sit at the top. A (1) and B (2) go inside the folder. "icon" encodes to
			// aWNvbg==.
			Run("sqlite3", db, "CREATE TABLE Favorites(ItemId, ParentId, IsFolder, IsDeleted, OrderNumber, " + titleColumn + ", URL, DateUpdated, FaviconFile);"
				+ "INSERT INTO Favorites VALUES(NULL, " + bar + "0, 0, 2, 'B', 'b?x&y'" + date + "NULL),"
				+ "(NULL, NULL, 0, 1, 0, 'D', 'd'" + date + "NULL),"
				+ "(" + bar + "zeroblob(16), 1, 0, 1, '_Favorites_Bar_', NULL" + date + "NULL),"
				+ "(NULL, randomblob(16), 0, 0, 3, 'C', 'c'" + date + "NULL),"
				+ "(NULL, " + bar + "0, 0, 1, 'A & B', 'a'" + date + "'Favicons\\a.png');");
			return db.Replace('/', '\\');
		}

		private static Tuple<int, string> Run(string file, params string[] args)
		{
			var info = new ProcessStartInfo(file, "\"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using(Process process = Process.Start(info))
			{
				// Both streams are read to the end before WaitForExit, and their text is joined.
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				return Tuple.Create(process.ExitCode, output);
			}
		}

		[Fact]
		public void ConsoleExportsFavoritesAndClosesEdge()
		{
			string db = MakeDatabase("console", "Title"), output = Path.Combine(Folder, "console.html"), edge = Path.Combine(Folder, "MicrosoftEdge");
			// A copy of sleep named MicrosoftEdge runs for 60 seconds. The export must kill it, so
			// it exits within 5 seconds.
			File.Copy("/bin/sleep", edge, true);
			using(Process browser = Process.Start(edge, "60"))
			{
				var result = Run("mono", Exe, "/input:" + db, "/output:" + output);
				Assert.Equal(0, result.Item1);
				Assert.Contains("Note: Killing Edge process", result.Item2);
				Assert.Contains("Export Complete", result.Item2);
				Assert.True(browser.WaitForExit(5000));
			}
			Assert.Equal(Expected, File.ReadAllLines(output));
		}

		[Fact]
		public void ConsoleReportsErrors()
		{
			// Naming the title column Name makes the Title lookup fail, giving the database-change
			// error once an output is also given.
			string changed = "/input:" + MakeDatabase("changed", "Name"), output = "/output:" + Path.Combine(Folder, "changed.html");
			// Each case lists the expected text, then the arguments.
			foreach(var test in new[] { new[] { "Usage:", "/bogus" }, new[] { "Usage:", "/input" }, new[] { "Error: Invalid outputPath value", changed }, new[] { "Error: There has been a database change", changed, output } })
			{
				var result = Run("mono", new[] { Exe }.Concat(test.Skip(1)).ToArray());
				Assert.Equal(1, result.Item1);
				Assert.Contains(test[0], result.Item2);
				// With /silent the same failure exits with 1 and prints nothing.
				Assert.Equal(Tuple.Create(1, ""), Run("mono", new[] { Exe, "/silent" }.Concat(test.Skip(1)).ToArray()));
			}
		}

		[Fact]
		public void IconPathWithFewerThanFiveComponentsIsCombinedAsItIs()
		{
			Assert.Equal(Path.Combine(@"DB\a.edb", "a"), Utilities.GetFullIconPath(@"DB\a.edb", "a"));
		}

		[Fact]
		public void WindowExports()
		{
			string output = Path.Combine(Folder, "window.html");
			using(var form = new fmMain())
			{
				var export = (Button)form.Controls["btnExport"];
				form.Show();
				form.Controls["txtInput"].Text = MakeDatabase("window", "Title");
				form.Controls["txtOutput"].Text = output;
				export.PerformClick();
				Assert.Equal("Export Complete", form.Controls["lblStatus"].Text);
				Assert.Equal(Expected, File.ReadAllLines(output));
				// An emptied output box is rejected before any export.
				form.Controls["txtOutput"].Text = "";
				export.PerformClick();
				Assert.Equal("Error: Invalid outputPath value", form.Controls["lblStatus"].Text);
			}
		}
	}
}
