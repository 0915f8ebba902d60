using System.Windows.Forms;

namespace EdgeExport
{
	partial class fmMain
	{
		private TextBox txtInput;
		private TextBox txtOutput;
		private Button btnExport;
		private Label lblStatus;

		private void InitializeComponent()
		{
			txtInput = new TextBox();
			txtOutput = new TextBox();
			btnExport = new Button();
			lblStatus = new Label();
			txtInput.Name = "txtInput";
			txtInput.SetBounds(12, 12, 560, 20);
			txtOutput.Name = "txtOutput";
			txtOutput.SetBounds(12, 40, 560, 20);
			btnExport.Name = "btnExport";
			btnExport.SetBounds(12, 68, 75, 23);
			btnExport.Text = "Export";
			btnExport.Click += btnExport_Click;
			lblStatus.Name = "lblStatus";
			lblStatus.SetBounds(12, 100, 560, 40);
			ClientSize = new System.Drawing.Size(584, 150);
			Controls.AddRange(new Control[] { txtInput, txtOutput, btnExport, lblStatus });
			Text = "EdgeExport";
		}
	}
}
