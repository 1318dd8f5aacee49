/*
 * Shows the log files from the directory in modMain.aPath in a tabbed window, with one read-only
 * rich text box per tab. Each box's Name picks its file: "wirns" maps to wirns.log and any other
 * name maps to wirns.<name>.log. The constructor sets isRDDNSServer before calling
 * InitializeComponent because the layout code leaves out the JIT tab when that flag is true. Boxes
 * are reloaded through ProcessLogFile, either all at once from the Refresh button or one at a time
 * when the FileSystemWatcher reports a size change. The watcher callback runs off the UI thread
 * and reaches the controls through Invoke.
 */
using System;
using System.IO;
using System.Drawing;
using System.Management;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Runtime.InteropServices;

namespace WiRNS {
	public class LiveLog : Form {
		/// <summary>
		/// Win32 vertical-scroll message and its scroll-bar codes, sent through SendMessage.
		/// </summary>
		private const int WM_VSCROLL = 0x115;
		private const int SB_BOTTOM = 7;
		private const int SB_LINEDOWN = 1;
		private const int SB_LINEUP = 0;
		
		[DllImport("user32.dll", CharSet=CharSet.Auto)]
		private static extern int SendMessage(IntPtr hWnd,int wMsg,IntPtr wParam,IntPtr lParam);
		private FileSystemWatcher watcher;
		
		private Button refresh;
		private bool isRDDNSServer;

		private RichTextBox jit;
		private RichTextBox debug;
		private TabPage tabPage3;
		private RichTextBox wirns;
		private TabPage tabPage2;
		private TabPage tabPage1;
		private TabControl tabControl1;

		public LiveLog() {
			// Determine if this is an RDDNSServer installation
			try {
				// If the check throws, the flag stays false and the JIT tab is built.
				if (File.Exists(modMain.aPath + @"\Plugins\RDDNSServer.dll")) isRDDNSServer = true;
			} catch { isRDDNSServer = false; }
			
			InitializeComponent();
			this.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Running.ico"));
			
			// Set up FileSystemWatcher for updating logs when they change
			try {
				// Only files matching *.log directly in the application folder are watched, and
				// only size changes raise Changed. If setup throws, watcher stays null.
				watcher = new FileSystemWatcher(modMain.aPath + Path.DirectorySeparatorChar, "*.log");
				watcher.NotifyFilter = NotifyFilters.Size;
				watcher.Changed += new FileSystemEventHandler(OnChanged);
				watcher.EnableRaisingEvents = true;
			} catch { /* do nothing */ }
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			// watcher is null when its setup failed in the constructor.
			if (disposing && watcher != null) watcher.Dispose();
			base.Dispose(disposing);
		}
		
		#region Windows Forms Designer generated code
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent() {
			this.refresh = new Button();
			this.tabControl1 = new TabControl();
			this.tabPage1 = new TabPage();
			this.wirns = new RichTextBox();
			this.tabPage2 = new TabPage();
			this.debug = new RichTextBox();
			if (!isRDDNSServer) {
				this.tabPage3 = new TabPage();
				this.jit = new RichTextBox();
			}
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			if (!isRDDNSServer) {
				this.tabPage3.SuspendLayout();
			}
			this.SuspendLayout();
			// 
			// refresh
			// 
			this.refresh.Location = new System.Drawing.Point(258, 285);
			this.refresh.Name = "refresh";
			this.refresh.Size = new System.Drawing.Size(75, 20);
			this.refresh.TabIndex = 4;
			this.refresh.Text = "Refresh";
			this.refresh.Click += new System.EventHandler(this.RefreshClick);
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			if (!isRDDNSServer) {
				this.tabControl1.Controls.Add(this.tabPage3);
			}
			this.tabControl1.HotTrack = true;
			this.tabControl1.Location = new System.Drawing.Point(12, 6);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(482, 91);
			this.tabControl1.TabIndex = 5;
			// 
			// tabPage1
			// 
			this.tabPage1.AutoScroll = true;
			this.tabPage1.BorderStyle = BorderStyle.Fixed3D;
			this.tabPage1.Controls.Add(this.wirns);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(474, 65);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "WiRNS Log";
			this.tabPage1.UseVisualStyleBackColor = true;
			// 
			// wirns
			// 
			this.wirns.BackColor = SystemColors.Window;
			this.wirns.Location = new System.Drawing.Point(1, 3);
			this.wirns.Name = "wirns";
			this.wirns.ReadOnly = true;
			this.wirns.Size = new System.Drawing.Size(468, 52);
			this.wirns.TabIndex = 7;
			this.wirns.Text = "";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.debug);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(474, 65);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "WiRNS.debug.log";
			this.tabPage2.UseVisualStyleBackColor = true;
			//
			// debug
			//
			this.debug.BackColor = SystemColors.Window;
			this.debug.Location = new System.Drawing.Point(3, 3);
			this.debug.Name = "debug";
			this.debug.ReadOnly = true;
			this.debug.Size = new System.Drawing.Size(468, 62);
			this.debug.TabIndex = 8;
			this.debug.Text = "";
			// 
			// tabPage3
			// 
			if (!isRDDNSServer) {
				this.tabPage3.Controls.Add(this.jit);
				this.tabPage3.Location = new System.Drawing.Point(4, 22);
				this.tabPage3.Name = "tabPage3";
				this.tabPage3.Size = new System.Drawing.Size(474, 65);
				this.tabPage3.TabIndex = 2;
				this.tabPage3.Text = "JIT Log";
				this.tabPage3.UseVisualStyleBackColor = true;
				//
				// jit
				// 
				this.jit.BackColor = SystemColors.Window;
				this.jit.Location = new System.Drawing.Point(3, 3);
				this.jit.Name = "jit";
				this.jit.ReadOnly = true;
				this.jit.Size = new System.Drawing.Size(468, 62);
				this.jit.TabIndex = 8;
				this.jit.Text = "";
			}
			// 
			// LiveLog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CausesValidation = false;
			this.ClientSize = new System.Drawing.Size(602, 486);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.refresh);
			this.Name = "LiveLog";
			this.SizeGripStyle = SizeGripStyle.Show;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "WiRNS Log Viewer";
			this.Resize += new System.EventHandler(this.LiveLogResize);
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			if (!isRDDNSServer) {
				this.tabPage3.ResumeLayout(false);
			}
			this.ResumeLayout(false);
		}
		#endregion
		
		void RefreshClick(object sender, EventArgs e) {
			this.RefreshDisplay();
		}
		
		/// <summary>
		/// Refreshes the RichTextBoxes on the tabPages with the current log files.
		/// </summary>
		public void RefreshDisplay() {
			// Walking the tab controls means a JIT tab that was never created is simply not
			// visited.
			foreach (Control tab in this.tabControl1.Controls) {
				foreach (Control ctrl in tab.Controls) {
					if (ctrl is RichTextBox) ProcessLogFile((RichTextBox)ctrl);
				}
			}
		}
		
		private void ProcessLogFile(RichTextBox log) {
			// Copy log file and write to textbox
			log.Hide();
			log.ResetText();
			string aFile = log.Name;
			// For example, a box named "debug" reads wirns.debug.log.
			if (aFile != "wirns") aFile = "wirns." + aFile;
			string aSourceFile = modMain.aPath + @"\" + aFile + ".log";
			// The log is loaded from a temporary copy rather than from the live file. Any leftover
			// copy is deleted first because File.Copy without an overwrite flag throws when the
			// target exists.
			string aTargetFile = aSourceFile + ".wtmp";
			try {
				if (File.Exists(aTargetFile)) File.Delete(aTargetFile);
				if (File.Exists(aSourceFile)) File.Copy(aSourceFile, aTargetFile);
				// When the source log does not exist, no copy is made and the box stays empty
				// after ResetText.
				if (File.Exists(aTargetFile)) log.LoadFile(aTargetFile, RichTextBoxStreamType.PlainText);
			} catch (Exception) {
				// Any failure appends this notice after whatever text was already in the box.
				log.AppendText(Environment.NewLine +
				               "Unable to view " + aFile + " at this time.  Please try again in a few seconds.");
			}
			// Outside the try, so the temporary copy is removed after a failure too.
			if (File.Exists(aTargetFile)) File.Delete(aTargetFile);
			log.Show();
			log.BringToFront();
			log.Refresh();
			ScrollToBottom(log);
		}
		
		void LiveLogResize(object sender, EventArgs e) {
			this.AllResize();
		}
		
		/// <summary>
		/// Repositions the tabControl1, refresh button, and tabPages to look consistent
		/// when the form is changed.
		/// </summary>
		public void AllResize() {
			// Centers the button 60 px above the form's bottom edge. For example, a form 600 wide
			// and a button 75 wide give x = 262. The tab control then ends 15 px above the button.
			this.refresh.Location = new Point((int)((this.Width - this.refresh.Width) / 2), this.Height - 60);
			this.tabControl1.Width = this.Width - 25;
			this.tabControl1.Height = this.refresh.Location.Y - 15;
			foreach (Control tab in this.tabControl1.Controls) {
				foreach (Control ctrl in tab.Controls) {
					if (ctrl is RichTextBox) {
						ctrl.Width = this.tabControl1.Width - 20;
						ctrl.Height = this.tabControl1.Height - 40;
						// One line up, then one line down, leaves the scroll position unchanged
						// overall but forces the scroll state to update.
						this.ScrollReset(ctrl);
					}
				}
			}
		}
		
		/// <summary>
		/// Events are switched off during the 5-second wait so that a burst of writes does not
		/// queue repeated reloads.
		/// </summary>
		void OnChanged(object source, FileSystemEventArgs e) {
			// Stop watching for changes
			watcher.EnableRaisingEvents = false;
			
			// Wait for log file to be writable
			Thread.Sleep(5000);
			
			// Refresh the tabPages
			string aTabName = e.Name.Substring(0,e.Name.Length-4); // removes ".log"
			// For example, "wirns.debug.log" becomes "debug", while "wirns.log" becomes "wirns"
			// and keeps that name.
			if (aTabName.StartsWith("wirns.", StringComparison.OrdinalIgnoreCase)) aTabName = aTabName.Substring(6);
			try {
				// Only the matching box is reloaded, but every box gets a scroll reset.
				this.Invoke((MethodInvoker)delegate {
					foreach (Control tab in tabControl1.Controls) {
						foreach (Control ctrl in tab.Controls) {
							if (ctrl is RichTextBox) {
								if (string.Equals(ctrl.Name, aTabName, StringComparison.OrdinalIgnoreCase)) ProcessLogFile((RichTextBox)ctrl);
								this.ScrollReset(ctrl);
							}
						}
					}
				});
			} catch (ObjectDisposedException) {
				// If the form is gone, the method returns without re-enabling the watcher, so no
				// further change events are raised.
				return;
			} catch (InvalidOperationException) {
				return;
			}
			
			// Start watching again
			watcher.EnableRaisingEvents = true;
		}

		private void ScrollToBottom(Control controlToScroll) {
    		SendMessage(controlToScroll.Handle, WM_VSCROLL, (IntPtr)SB_BOTTOM, IntPtr.Zero);
		}

		private void ScrollReset(Control controlToScroll) {
    		SendMessage(controlToScroll.Handle, WM_VSCROLL, (IntPtr)SB_LINEUP, IntPtr.Zero);
    		SendMessage(controlToScroll.Handle, WM_VSCROLL, (IntPtr)SB_LINEDOWN, IntPtr.Zero);
		}
	}
}
