using System;
using System.IO;
using System.Data;
using System.Windows.Forms;

namespace EdgeExport
{
	public partial class fmMain : Form
	{
		public fmMain()
		{
			InitializeComponent();
			txtInput.Text = Environment.ExpandEnvironmentVariables(@"%USERPROFILE%\AppData\Local\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\MicrosoftEdge\User\Default\DataStore\Data\nouser1\120712-0049\DBStore\spartan.edb");
		}

		private void btnExport_Click(object sender, EventArgs e)
		{
			if(!File.Exists(txtInput.Text))
			{
				lblStatus.Text = "Error: Missing/Invalid inputPath value";
				return;
			}
			if(string.IsNullOrEmpty(txtOutput.Text))
			{
				lblStatus.Text = "Error: Invalid outputPath value";
				return;
			}
			// Edge is stopped before Load opens its database.
			if(Utilities.IsEdgeRunning())
			{
				Utilities.KillEdge();
			}
			try
			{
				Database _DB = new Database();
				_DB.Load(txtInput.Text);
				// The output file is created only after Load succeeds, so a failed read leaves any
				// existing file untouched.
				using(StreamWriter outputFile = new StreamWriter(txtOutput.Text))
				{
					_DB.ExportHTML(outputFile);
				}
				lblStatus.Text = "Export Complete";
			}
			catch(DataException ex)
			{
				// Reached only for the codes Check maps to DataException, such as a column lookup
				// that fails.
				lblStatus.Text = "Error: There has been a database change, please upgrade to the latest version: " + ex.Message;
			}
			catch(Exception ex)
			{
				lblStatus.Text = "Error: Export Failed: " + ex.Message;
			}
		}
	}
}
