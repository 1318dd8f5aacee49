/*
 * A fixed dialog that edits the web login settings. The constructor lays out five rows through
 * AddRow and fills them from the configuration key. SaveClick writes all five values back and
 * closes the dialog. Booleans are stored as lower-case "true"/"false" strings and read back with
 * Convert.ToBoolean.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WiRNS {
	/// <summary>
	/// The web pages' login settings, kept in the configuration key: DoLogin (require a login),
	/// SkipLogon (addresses that need none, comma-separated), UserID, Password, and
	/// allowRemoteSecurity (the admin pages may change these too). Save writes them.
	/// </summary>
	public class Security : Form {
		private CheckBox doLogin;
		private TextBox skipLogon;
		private TextBox userID;
		private TextBox password;
		private CheckBox allowRemote;
		private Button save;
		
		public Security() {
			this.doLogin = new CheckBox();
			this.skipLogon = new TextBox();
			this.userID = new TextBox();
			this.password = new TextBox();
			this.allowRemote = new CheckBox();
			this.save = new Button();
			this.doLogin.Text = "Require Login";
			this.allowRemote.Text = "Allow changes from the admin pages";
			AddRow(0, null, this.doLogin);
			AddRow(1, "Bypass IPs:", this.skipLogon);
			AddRow(2, "Username:", this.userID);
			AddRow(3, "Password:", this.password);
			AddRow(4, null, this.allowRemote);
			// The button sits at y 160, below row 4, which is placed at y 130.
			this.save.Location = new Point(120, 160);
			this.save.Size = new Size(75, 23);
			this.save.Text = "Save";
			this.save.Click += new EventHandler(this.SaveClick);
			this.Controls.Add(this.save);
			this.ClientSize = new Size(320, 195);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "Security";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Security";
			
			// A missing configuration key gives null here and makes the constructor throw. Missing
			// values fall back to "false", "" and "WiRNS".
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", false);
			// Convert.ToBoolean accepts "true" or "false" in any case; any other text throws
			// FormatException.
			this.doLogin.Checked = Convert.ToBoolean((string)regKey.GetValue("DoLogin", "false"));
			this.skipLogon.Text = (string)regKey.GetValue("SkipLogon", "");
			this.userID.Text = (string)regKey.GetValue("UserID", "WiRNS");
			this.password.Text = (string)regKey.GetValue("Password", "WiRNS");
			this.allowRemote.Checked = Convert.ToBoolean((string)regKey.GetValue("allowRemoteSecurity", "false"));
			regKey.Close();
		}
		
		/// <summary>
		/// Row n is placed at y = 10 + 30n: row 3 lands at y 100. With a label, the label is at x
		/// 10 and the control at x 100 (210 wide); without one, the control spans x 10 for 300
		/// pixels.
		/// </summary>
		private void AddRow(int row, string label, Control control) {
			if (label != null) {
				Label text = new Label();
				text.Text = label;
				text.Location = new Point(10, 13 + row * 30);
				text.Size = new Size(90, 20);
				this.Controls.Add(text);
			}
			control.Location = new Point(label == null ? 10 : 100, 10 + row * 30);
			control.Size = new Size(label == null ? 300 : 210, 20);
			this.Controls.Add(control);
		}
		
		void SaveClick(object sender, EventArgs e) {
			try {
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
				regKey.SetValue("DoLogin", this.doLogin.Checked.ToString().ToLower());
				regKey.SetValue("SkipLogon", this.skipLogon.Text);
				regKey.SetValue("UserID", this.userID.Text);
				regKey.SetValue("Password", this.password.Text);
				regKey.SetValue("allowRemoteSecurity", this.allowRemote.Checked.ToString().ToLower());
				regKey.Close();
				// The dialog closes only when every write has succeeded. On an exception the
				// message is shown and the dialog stays open, and values written before the
				// failure remain stored.
				this.Close();
			} catch (Exception ex) {
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}
	}
}
