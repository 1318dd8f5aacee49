/*
 * Shows a log of status lines in a window and lets the caller decide when the window may be
 * closed. Each UpdateStatus call adds one line to a read-only text box. EnableClose turns the
 * Close button on or off, and clicking the button closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WiRNS {
	/// <summary>
	/// The updater's window: one line of status a step (UpdateStatus) and a Close button that the
	/// updater enables when it is done (EnableClose).
	/// </summary>
	public class Updates : Form {
		private TextBox status;
		private Button close;
		
		public Updates() {
			this.status = new TextBox();
			this.close = new Button();
			this.status.Location = new Point(8, 8);
			this.status.Size = new Size(476, 320);
			// Anchored on all four sides, so the text box grows and shrinks with the window.
			this.status.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.status.Multiline = true;
			this.status.ReadOnly = true;
			this.status.ScrollBars = ScrollBars.Vertical;
			this.close.Location = new Point(208, 336);
			this.close.Size = new Size(75, 23);
			this.close.Anchor = AnchorStyles.Bottom;
			this.close.Text = "Close";
			this.close.Click += new EventHandler(this.CloseClick);
			// The client size fits the controls with 8-pixel margins: 8 + 476 + 8 = 492 wide, and
			// the button's 336 + 23 + 8 = 367 high.
			this.ClientSize = new Size(492, 367);
			this.Controls.Add(this.status);
			this.Controls.Add(this.close);
			this.Name = "Updates";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Updates";
		}
		
		public void UpdateStatus(string text) {
			// Each call ends its text with a newline, so every status gets its own line.
			this.status.AppendText(text + Environment.NewLine);
		}
		
		public void EnableClose(bool enabled) {
			this.close.Enabled = enabled;
		}
		
		void CloseClick(object sender, EventArgs e) {
			this.Close();
		}
	}
}
