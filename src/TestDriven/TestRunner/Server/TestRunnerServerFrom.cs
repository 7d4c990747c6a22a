/*
 * A fixed dialog that shows the manager URL of the TestRunnerServer it is built with, read-only;
 * Close, or Enter through AcceptButton, ends it with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TestDriven.TestRunner.Server
{
	/// <summary>
	/// The tray icon's Info dialog: the manager URL of this runner process.
	/// </summary>
	public class TestRunnerServerFrom : Form
	{
		private Label ManagerLabel;
		private TextBox ManagerURLTextBox;
		private Button CloseButton;

		public TestRunnerServerFrom(TestRunnerServer server)
		{
			InitializeComponent();
			ManagerURLTextBox.Text = server.TestRunnerManagerURL;
		}

		private void InitializeComponent()
		{
			this.ManagerLabel = new Label();
			this.ManagerURLTextBox = new TextBox();
			this.CloseButton = new Button();
			// 
			// ManagerLabel
			// 
			this.ManagerLabel.Location = new Point(8, 12);
			this.ManagerLabel.Size = new Size(100, 20);
			this.ManagerLabel.Text = "Manager URL:";
			// 
			// ManagerURLTextBox
			// 
			this.ManagerURLTextBox.Location = new Point(112, 8);
			this.ManagerURLTextBox.ReadOnly = true;
			this.ManagerURLTextBox.Size = new Size(300, 20);
			// 
			// CloseButton
			// 
			this.CloseButton.DialogResult = DialogResult.OK;
			this.CloseButton.Location = new Point(337, 40);
			this.CloseButton.Text = "Close";
			// 
			// TestRunnerServerFrom
			// 
			this.AcceptButton = this.CloseButton;
			this.ClientSize = new Size(420, 72);
			this.Controls.AddRange(new Control[] { this.ManagerLabel, this.ManagerURLTextBox, this.CloseButton });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TestRunnerServerFrom";
			this.Text = "Test Runner";
		}
	}
}
