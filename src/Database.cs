using System;
using System.IO;
using System.Net;
using System.Data;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EdgeExport
{
	/// <summary>
	/// Reads the Favorites table of an ESENT file into memory and writes it out in the Netscape
	/// bookmark format.
	/// </summary>
	public class Database
	{
		[DllImport("esent.dll")] private static extern int JetGetDatabaseFileInfo(string file, out int result, uint cbMax, uint infoLevel);
		[DllImport("esent.dll")] private static extern int JetSetSystemParameter(ref IntPtr instance, IntPtr sesid, uint paramid, IntPtr lParam, string szParam);
		[DllImport("esent.dll")] private static extern int JetCreateInstance(out IntPtr instance, string name);
		[DllImport("esent.dll")] private static extern int JetInit(ref IntPtr instance);
		[DllImport("esent.dll")] private static extern int JetTerm(IntPtr instance);
		[DllImport("esent.dll")] private static extern int JetBeginSession(IntPtr instance, out IntPtr sesid, string user, string password);
		[DllImport("esent.dll")] private static extern int JetEndSession(IntPtr sesid, uint grbit);
		[DllImport("esent.dll")] private static extern int JetAttachDatabase(IntPtr sesid, string file, uint grbit);
		[DllImport("esent.dll")] private static extern int JetDetachDatabase(IntPtr sesid, string file);
		[DllImport("esent.dll")] private static extern int JetOpenDatabase(IntPtr sesid, string file, string connect, out uint dbid, uint grbit);
		[DllImport("esent.dll")] private static extern int JetCloseDatabase(IntPtr sesid, uint dbid, uint grbit);
		[DllImport("esent.dll")] private static extern int JetOpenTable(IntPtr sesid, uint dbid, string table, IntPtr parameters, uint cbParameters, uint grbit, out IntPtr tableid);
		[DllImport("esent.dll")] private static extern int JetCloseTable(IntPtr sesid, IntPtr tableid);
		[DllImport("esent.dll")] private static extern int JetGetTableColumnInfo(IntPtr sesid, IntPtr tableid, string column, uint[] result, uint cbMax, uint infoLevel);
		[DllImport("esent.dll")] private static extern int JetMove(IntPtr sesid, IntPtr tableid, int cRow, uint grbit);
		[DllImport("esent.dll")] private static extern int JetRetrieveColumn(IntPtr sesid, IntPtr tableid, uint columnid, byte[] data, uint cbData, out uint cbActual, uint grbit, IntPtr retinfo);

		private string databasePath;
		private List<Dictionary<string, byte[]>> favorites = new List<Dictionary<string, byte[]>>();

		public void Load(string path)
		{
			IntPtr instance = IntPtr.Zero, session = IntPtr.Zero, table = IntPtr.Zero;
			uint dbid = 0, size;
			int pageSize;
			databasePath = path;
			// The file's page size must be set before JetCreateInstance. Parameters set while
			// instance is still zero apply to the whole process.
			Check("JetGetDatabaseFileInfo", JetGetDatabaseFileInfo(path, out pageSize, 4, 17));
			Check("JetSetSystemParameter", JetSetSystemParameter(ref instance, IntPtr.Zero, 64, (IntPtr)pageSize, null));
			Check("JetSetSystemParameter", JetSetSystemParameter(ref instance, IntPtr.Zero, 34, IntPtr.Zero, "Off"));
			// JetCreateInstance sits outside the try, so the finally block, and its JetTerm, only
			// runs once an instance exists.
			Check("JetCreateInstance", JetCreateInstance(out instance, "EdgeExport"));
			try
			{
				Check("JetInit", JetInit(ref instance));
				Check("JetBeginSession", JetBeginSession(instance, out session, null, null));
				Check("JetAttachDatabase", JetAttachDatabase(session, path, 1));
				Check("JetOpenDatabase", JetOpenDatabase(session, path, null, out dbid, 1));
				Check("JetOpenTable", JetOpenTable(session, dbid, "Favorites", IntPtr.Zero, 0, 4, out table));
				var columns = new Dictionary<string, uint>();
				foreach(string name in new[] { "ItemId", "ParentId", "IsFolder", "IsDeleted", "OrderNumber", "DateUpdated", "Title", "URL", "FaviconFile" })
				{
					uint[] columnDef = new uint[7];
					// 28 is the byte size of columnDef (7 × 4). Element 1 is kept as the id
					// JetRetrieveColumn takes. A missing column throws here.
					Check("JetGetTableColumnInfo", JetGetTableColumnInfo(session, table, name, columnDef, 28, 0));
					columns[name] = columnDef[1];
				}
				// JET_errNoCurrentRecord (-1603) ends the rows.
				for(int error = JetMove(session, table, int.MinValue, 0); error != -1603; error = JetMove(session, table, 1, 0))
				{
					// An empty table gives -1603 on the first move, so no row is read. Any other
					// error throws.
					Check("JetMove", error);
					var row = new Dictionary<string, byte[]>();
					foreach(var column in columns)
					{
						// This first call only sizes the buffer. Its truncation warning is
						// positive, so Check lets it pass. A NULL column gives size 0 and an empty
						// array.
						Check("JetRetrieveColumn", JetRetrieveColumn(session, table, column.Value, null, 0, out size, 0, IntPtr.Zero));
						row[column.Key] = new byte[size];
						Check("JetRetrieveColumn", JetRetrieveColumn(session, table, column.Value, row[column.Key], size, out size, 0, IntPtr.Zero));
					}
					// An empty IsDeleted reads as 0, so such rows are kept.
					if(Number(row["IsDeleted"]) == 0)
					{
						favorites.Add(row);
					}
				}
			}
			finally
			{
				// Each handle is released only if it was opened, in reverse order. Results are
				// unchecked, so an earlier exception is not replaced.
				if(table != IntPtr.Zero) JetCloseTable(session, table);
				if(dbid != 0) JetCloseDatabase(session, dbid, 0);
				if(session != IntPtr.Zero)
				{
					JetDetachDatabase(session, path);
					JetEndSession(session, 0);
				}
				JetTerm(instance);
			}
		}

		public void ExportHTML(StreamWriter writer)
		{
			writer.WriteLine("<!DOCTYPE NETSCAPE-Bookmark-file-1>");
			writer.WriteLine("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">");
			writer.WriteLine("<TITLE>Bookmarks</TITLE>");
			writer.WriteLine("<H1>Bookmarks</H1>");
			// Parent returns the folder's own ItemId array, and WriteFolder looks children up by
			// that same array. So the byte[] keys, compared by reference, still match. Top-level
			// items have the null key.
			WriteFolder(writer, favorites.ToLookup(Parent), null);
		}

		private void WriteFolder(StreamWriter writer, ILookup<byte[], Dictionary<string, byte[]>> children, byte[] folderId)
		{
			writer.WriteLine("<DL><p>");
			// OrderBy is stable, so siblings with equal OrderNumber keep table order.
			foreach(var item in children[folderId].OrderBy(f => Number(f["OrderNumber"])))
			{
				string date = Utilities.ToEpoch(Number(item["DateUpdated"])).ToString(), title = WebUtility.HtmlEncode(Encoding.Unicode.GetString(item["Title"]));
				if(Number(item["IsFolder"]) != 0)
				{
					writer.WriteLine("<DT><H3 ADD_DATE=\"{0}\">{1}</H3>", date, title);
					WriteFolder(writer, children, item["ItemId"]);
					continue;
				}
				string icon = Utilities.GetFullIconPath(databasePath, Encoding.Unicode.GetString(item["FaviconFile"]));
				// The icon is embedded as a base64 data URI only if the file exists. Otherwise the
				// attribute is left out.
				icon = File.Exists(icon) ? " ICON=\"data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(icon)) + "\"" : "";
				writer.WriteLine("<DT><A HREF=\"{0}\" ADD_DATE=\"{1}\"{2}>{3}</A>", WebUtility.HtmlEncode(Encoding.Unicode.GetString(item["URL"])), date, icon, title);
			}
			writer.WriteLine("</DL><p>");
		}

		// The ItemId of an item's folder; null at the top, where orphans go too.
		private byte[] Parent(Dictionary<string, byte[]> item)
		{
			return favorites.FirstOrDefault(f => Number(f["IsFolder"]) != 0 && f["ItemId"].SequenceEqual(item["ParentId"]))?["ItemId"];
		}

		// A Bit, a LongLong or NULL, as little-endian bytes.
		private static long Number(byte[] value)
		{
			// Pads with eight zero bytes and reads the first eight: [01] gives 1, an empty array
			// gives 0.
			return BitConverter.ToInt64(value.Concat(new byte[8]).ToArray(), 0);
		}

		// JET_errObjectNotFound and JET_errColumnNotFound: the table has changed.
		private static void Check(string function, int error)
		{
			string message = function + " failed with error " + error;
			// Positive results are warnings and pass.
			if(error < 0) throw error == -1305 || error == -1507 ? new DataException(message) : new Exception(message);
		}
	}
}
