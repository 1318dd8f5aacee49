/*
 * Runs a tray-icon monitor that starts, stops and updates a server program. Main first takes a
 * single-instance lock by locking one byte of a lock file, then opens the configuration and
 * updates registry keys, creating them when it can write. It then either runs one command-line
 * action (update, refresh, quiet update, downgrade, restart) and exits, or builds the tray menu
 * and enters the message loop. A one-shot one-second timer calls CheckIsRunning, which reads the
 * shared "running" registry value ("1" running, "0" stopped, "-1" in transition) to choose the
 * icon and enable menu items. Start and stop go through a Windows service controller when the
 * service exists and is not disabled, and otherwise through a process launched from a batch file;
 * updates download newer files into a temp folder and then back up, delete and move them into
 * place.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Timers;
using System.ServiceProcess;
using System.Reflection;
using System.Globalization;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;
using System.Net;
using Process = System.Diagnostics.Process;

namespace WiRNS
{
    public partial class modMain
    {
        /// <summary>
        /// Tray icon. CheckIsRunning swaps its Icon on each state change, and StopService swaps it
        /// while it waits for the service to become stoppable.
        /// </summary>
        private static NotifyIcon mobNotifyIcon;
        /// <summary>
        /// Tray menu. SetMenuState, CheckIsRunning and MenuList address its items by position, so
        /// the order in which CreateMenu adds them is part of the contract.
        /// </summary>
        private static ContextMenu mobContextMenu;
        /// <summary>
        /// Non-repeating timer. mobTimer_Elapsed re-arms it by setting Interval, so a new tick is
        /// scheduled only after the previous one has finished.
        /// </summary>
        private static System.Timers.Timer mobTimer;
        /// <summary>
        /// Controller for the Windows service. CheckServiceAllowed creates it, and each timer tick
        /// replaces it; it is only used while iDoService is true.
        /// </summary>
        private static ServiceController mobServiceController;
        /// <summary>
        /// True when the service exists, its start mode is not Disabled, and querying it has not
        /// failed. It chooses between the service-controller path and the direct-process path in
        /// start, stop and exit.
        /// </summary>
        private static bool iDoService;
        /// <summary>
        /// Filled by CheckForUpdates from the updates key, then read by DoUpdates after that call
        /// returns, so the order of the two calls matters.
        /// </summary>
        private static bool DoBackup;
        /// <summary>
        /// Number of timestamped backup folders to keep; zero means DoUpdates never prunes old
        /// backups.
        /// </summary>
        private static int MaxBackup;
        /// <summary>
        /// Path of the batch file that GetWiRNSProcess assigns to WiRNSProcess.StartInfo for
        /// process-mode starts.
        /// </summary>
        private static string sAppPath;
        /// <summary>
        /// Configuration key holding "running", "fileViewer", "httpGet" and "wirnsip". It is opened
        /// writable only when CanWriteReg is true.
        /// </summary>
        private static RegistryValues regKey;
        /// <summary>
        /// Updates key holding UpdateServerPath, LastCheck, DoBackup, MaxBackup and one
        /// last-modified time per installed file, keyed by its relative name.
        /// </summary>
        private static RegistryValues regKeyUpdates;
        /// <summary>
        /// Program used to open the log files, read once at startup.
        /// </summary>
        private static string fileViewer;
        /// <summary>
        /// Optional program that receives a management URL as its only argument; empty means
        /// openURL uses the shell's URL handler.
        /// </summary>
        private static string httpGet;
        /// <summary>
        /// Lock file held open for the life of the tray instance. Closing it releases the lock,
        /// which DoUpdates does just before it starts a replacement monitor.
        /// </summary>
        private static FileStream objMutex;
        /// <summary>
        /// Progress form shared by DoUpdates and Downgrade for status lines.
        /// </summary>
        private static Updates frm1;
        /// <summary>
        /// Live log window, reused by DoLiveLog while its handle still exists.
        /// </summary>
        private static LiveLog LL1;

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Anything that escapes the inner handlers ends up in wirnsmon.log instead of showing
            // an unhandled-exception dialog.
            try
            {
                // Only the bare tray instance takes the lock, so command-line actions such as
                // "update" can run while a tray instance is already running.
                if (args.GetLength(0) == 0)
                {
                    // FileShare.ReadWrite lets a second instance open the same file, so that it
                    // reaches Lock and fails there instead of failing on open.
                    objMutex = new FileStream(Path.Combine(aPath, "WiRNSMon.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    try
                    {
                        // Locks byte 0 for this handle. The OS releases the lock when the handle
                        // closes or the process ends, so a crashed monitor does not block the next
                        // start.
                        objMutex.Lock(0, 1);
                    }
                    catch (IOException)
                    {
                        objMutex.Close();
                        objMutex = null;
                        MessageBox.Show("WiRNS Service Monitor is already running");
                        System.Environment.Exit(0);
                    }
                }

                // Opening the key with write access throws SecurityException when the user lacks
                // rights. That failure is the only test that turns off registry writing.
                try
                {
                    if (Registry.LocalMachine.OpenSubKey(@"Software\WiRNS", true) == null)
                    {
                        Registry.LocalMachine.CreateSubKey(@"Software\WiRNS");
                    }
                }
                catch (System.Security.SecurityException)
                {
                    // From here on, every registry write is skipped and DoUpdates refuses to run.
                    CanWriteReg = false;
                    MessageBox.Show("WiRNSMon does not have Write Regitry permission.  Some functionality disabled.");
                }

                if (CanWriteReg)
                {
                    // A writable key is created when it is missing, so later SetValue calls always
                    // have a target.
                    regKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
                    if (regKey == null)
                    {
                        regKey = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration");
                    }
                }
                else
                {
                    // Read-only mode cannot create the key, so regKey is null if the key has never
                    // been created.
                    regKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", false);
                }

                if (CanWriteReg)
                {
                    regKeyUpdates = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\updates", true);

                    if (regKeyUpdates == null)
                    {
                        regKeyUpdates = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\updates");
                    }
                }
                else
                {
                    regKeyUpdates = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\updates", false);
                }

                // When this plugin is installed, a different default update server is used.
                if (File.Exists(aPath + @"\Plugins\RDDNSServer.dll"))
                {
                    UpdateServerPath = "http://www.updates.example/RDDNSUpdater3/";
                }
                // A stored UpdateServerPath overrides both defaults.
                if (regKeyUpdates != null)
                    UpdateServerPath = Convert.ToString(regKeyUpdates.GetValue("UpdateServerPath", UpdateServerPath));

                // Called before the argument branch because it sets iDoService, the service
                // controller and WiRNSProcess.StartInfo, which StopService and StartService need
                // in the restart and update actions.
                string strRunning = GetWiRNSProcess();
                // Each command-line action does its work and then exits the process, so the tray
                // icon, menu and timer are never built on these paths.
                if (args.GetLength(0) > 0)
                {
                    // Foreground update: the progress form is shown, and only files newer than the
                    // local copies are fetched.
                    if (args[0].ToLower() == "update")
                    {
                        DoUpdates(true, false);
                        ExitController();
                        Application.Exit();
                        Environment.Exit(0);

                    }
                    else if (args[0].ToLower() == "refresh")
                    {
                        // Like "update", but every manifest entry is treated as outdated, so all
                        // components are downloaded again.
                        DoUpdates(true, true);
                        ExitController();
                        Application.Exit();
                        Environment.Exit(0);
                    }
                    else if (args[0].ToLower() == "updatequiet")
                    {
                        // Background update: the progress form is not shown and is closed when
                        // done.
                        DoUpdates(false, false);
                        ExitController();
                        Application.Exit();
                        Environment.Exit(0);
                    }
                    else if (args[0].ToLower() == "downgrade")
                    {
                        // args[1] names the folder whose files are restored.
                        Downgrade(args[1]);
                        ExitController();
                        Application.Exit();
                        Environment.Exit(0);
                    }
                    else if (args[0].ToLower() == "restart")
                    {
                        // The event handlers ignore their arguments, so placeholder sender and
                        // args are enough.
                        RestartService(new object(), new EventArgs());
                        ExitController();
                        Application.Exit();
                        Environment.Exit(0);
                    }
                }

                // CheckRegistry.CheckReg is only called when the registry is writable.
                if (CanWriteReg)
                {
                    CheckRegistry.CheckReg(false);
                }

                // Lets the service controller be closed when the message loop ends.
                Application.ApplicationExit += new EventHandler(OnApplicationExit);

                // Log viewer defaults to notepad when no value is stored.
                fileViewer = Convert.ToString(regKey.GetValue("fileViewer", "notepad.exe".ToLower()));
                // An empty default makes openURL use the rundll32 URL handler.
                httpGet = Convert.ToString(regKey.GetValue("httpGet", ""));

                try
                {
                    mobNotifyIcon = new NotifyIcon();
                    mobNotifyIcon.Text = "WiRNS Service Controller";
                    mobContextMenu = new ContextMenu();
                    // CreateMenu must fill mobContextMenu before it is attached and before
                    // CheckIsRunning enables items by index.
                    CreateMenu();

                    mobNotifyIcon.ContextMenu = mobContextMenu;
                    mobNotifyIcon.Visible = true;
                    // The timer starts first, and CheckIsRunning runs right away so the icon
                    // appears without waiting a second.
                    SetUpTimer();
                    CheckIsRunning();
                    // Writes "0" when neither the service nor a server process was found, so a
                    // "running" value left from an earlier session does not persist.
                    if (strRunning == "0" & CanWriteReg)
                        regKey.SetValue("running", strRunning);
                    // The message loop has no main form; it runs until ExitController calls
                    // Application.Exit.
                    Application.Run();
                }
                catch (Exception ex)
                {
                    // A failure while building the tray UI is shown, logged, and ends the process.
                    MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    Log(ex.ToString());
                    Environment.Exit(0);
                }
            }
            catch (Exception ex2)
            {
                Log(ex2.ToString());
            }
        }

        /// <summary>
        /// Reports the server state as "1" running, "0" stopped or "-1" starting/stopping. It asks
        /// the service first and, if there is no service or the service is stopped, checks for a
        /// server process. Side effects: CheckServiceAllowed resets iDoService and the controller,
        /// and WiRNSProcess is set up to run the startup batch file minimized. Example: the service
        /// reports Stopped, giving "0", but a server process started outside the service exists, so
        /// the result becomes "1".
        /// </summary>
        private static string GetWiRNSProcess()
        {
            string strRunning = "0";
            CheckServiceAllowed();

            try
            {
                if (iDoService)
                {
                    try
                    {
                        // Refresh is needed because ServiceController caches Status from its last
                        // query.
                        mobServiceController.Refresh();

                        if (mobServiceController.Status == ServiceControllerStatus.Running)
                            strRunning = "1";
                        else if (mobServiceController.Status == ServiceControllerStatus.Stopped)
                            strRunning = "0";
                        else if (mobServiceController.Status == ServiceControllerStatus.StartPending)
                            strRunning = "-1";
                        else if (mobServiceController.Status == ServiceControllerStatus.StopPending)
                            strRunning = "-1";
                    }
                    catch (Exception)
                    {
                        // Any failure while querying the service switches the rest of this run to
                        // process mode.
                        iDoService = false;
                    }
                }

                // Non-short-circuit | evaluates both operands; the process check runs whenever
                // service mode is off or the service is reported stopped.
                if ((!iDoService) | strRunning == "0")
                {
                    strRunning = "1";
                    // If a process is found, the first one becomes WiRNSProcess; otherwise the
                    // result is "0".
                    Process[] WiRNSProcesses = GetWiRNSProcesses();
                    if (WiRNSProcesses.GetLength(0) > 0)
                        WiRNSProcess = WiRNSProcesses[0];
                    else
                        strRunning = "0";

                    // StartInfo is set whether or not a process was found, so StartService can
                    // always launch the batch file from the application folder.
                    sAppPath = Application.StartupPath + @"\StartWirnsMinimized.bat";
                    WiRNSProcess.StartInfo.FileName = sAppPath;
                    WiRNSProcess.StartInfo.UseShellExecute = true;
                    WiRNSProcess.StartInfo.CreateNoWindow = false;
                    WiRNSProcess.StartInfo.WorkingDirectory = Application.StartupPath;
                    WiRNSProcess.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }

            return strRunning;
        }

        /// <summary>
        /// AutoReset is false, so Elapsed fires once per arming, and the handler re-arms the timer.
        /// Ticks therefore never overlap, even when CheckIsRunning is slow. Elapsed is raised on a
        /// thread-pool thread, not the UI thread.
        /// </summary>
        private static void SetUpTimer()
        {
            try
            {
                mobTimer = new System.Timers.Timer();
                mobTimer.AutoReset = false;
                mobTimer.Interval = 1000;
                mobTimer.Elapsed += new ElapsedEventHandler(mobTimer_Elapsed);
                mobTimer.Start();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the tray menu. Item positions matter: Stop is 0, Start 1, Restart 2, and every
        /// "-" separator takes an index of its own. SetMenuState, MenuList and CheckIsRunning rely
        /// on these numbers, so inserting or reordering items shifts the items they enable.
        /// </summary>
        private static void CreateMenu()
        {
            try
            {
                mobContextMenu.MenuItems.Add(new MenuItem("Stop", new EventHandler(StopService)));
                mobContextMenu.MenuItems.Add(new MenuItem("Start", new EventHandler(StartService)));
                mobContextMenu.MenuItems.Add(new MenuItem("Restart", new EventHandler(RestartService)));

                // Separators are real menu items and count in the index positions used by
                // MenuList.
                mobContextMenu.MenuItems.Add("-");

                // The configuration and administration entries all share openURL, which picks the
                // page from the lower-cased caption, so renaming a caption also needs the matching
                // case label in openURL.
                MenuItem mobSubMenu1 = new MenuItem("WiRNS", new EventHandler(openURL));
                MenuItem mobSubMenu2 = new MenuItem("Replays", new EventHandler(openURL));
                MenuItem mobSubMenu3 = new MenuItem("Schedules Direct", new EventHandler(openURL));
                MenuItem mobSubMenu4 = new MenuItem("PPV", new EventHandler(openURL));
                MenuItem mobSubMenu5 = new MenuItem("Channel Remap", new EventHandler(openURL));
                MenuItem mobSubMenu6 = new MenuItem("Updater", new EventHandler(openURL));
                mobContextMenu.MenuItems.Add("Configuration", new MenuItem[] { mobSubMenu1, mobSubMenu2, mobSubMenu3, mobSubMenu4, mobSubMenu5, mobSubMenu6 });

                mobContextMenu.MenuItems.Add("-");

                MenuItem mobSubMenu7 = new MenuItem("Restart WiRNS Server", new EventHandler(openURL));
                MenuItem mobSubMenu8 = new MenuItem("Restart Config", new EventHandler(openURL));
                MenuItem mobSubMenu9 = new MenuItem("Rotate Logs", new EventHandler(openURL));
                MenuItem mobSubMenu10 = new MenuItem("View Log", new EventHandler(openURL));
                MenuItem mobSubMenu11 = new MenuItem("Update Guide", new EventHandler(openURL));
                MenuItem mobSubMenu12 = new MenuItem("Force Net Connect(s)", new EventHandler(openURL));
                MenuItem mobSubMenu13 = new MenuItem("Rebuild ToDo", new EventHandler(openURL));
                MenuItem mobSubMenu14 = new MenuItem("Rebuild ReplayGuide", new EventHandler(openURL));
                mobContextMenu.MenuItems.Add("Administration", new MenuItem[] { mobSubMenu7, mobSubMenu8, mobSubMenu9, mobSubMenu10, mobSubMenu11, mobSubMenu12, mobSubMenu13, mobSubMenu14 });

                mobContextMenu.MenuItems.Add("-");

                mobContextMenu.MenuItems.Add(new MenuItem("Edit shellcmds", new EventHandler(EditShellCmds)));
                mobContextMenu.MenuItems.Add(new MenuItem("Edit IVSProvider.conf", new EventHandler(EditIVSProviderConf)));
                mobContextMenu.MenuItems.Add(new MenuItem("View DEBUG Logfile", new EventHandler(ShowDebugLog)));
                mobContextMenu.MenuItems.Add(new MenuItem("View Logfile", new EventHandler(ShowLog)));
                mobContextMenu.MenuItems.Add(new MenuItem("Live Logfile Viewer", new EventHandler(LiveLog)));

                mobContextMenu.MenuItems.Add("-");
                mobContextMenu.MenuItems.Add(new MenuItem("Security", new EventHandler(DoSecurity)));
                mobContextMenu.MenuItems.Add("-");

                // Page shortcuts also go through openURL, keyed on their captions.
                mobContextMenu.MenuItems.Add(new MenuItem("Channel Guide", new EventHandler(openURL)));
                mobContextMenu.MenuItems.Add(new MenuItem("Replay Guide", new EventHandler(openURL)));
                mobContextMenu.MenuItems.Add(new MenuItem("To Do", new EventHandler(openURL)));
                mobContextMenu.MenuItems.Add(new MenuItem("Recording Schedule", new EventHandler(openURL)));
                mobContextMenu.MenuItems.Add(new MenuItem("Show Search", new EventHandler(openURL)));
                mobContextMenu.MenuItems.Add(new MenuItem("ISN Lookup", new EventHandler(openURL)));
                mobContextMenu.MenuItems.Add(new MenuItem("Remote Control", new EventHandler(openURL)));
                mobContextMenu.MenuItems.Add(new MenuItem("IVSTracker", new EventHandler(openURL)));
                mobContextMenu.MenuItems.Add(new MenuItem("Index", new EventHandler(openURL)));

                mobContextMenu.MenuItems.Add("-");
                // Both entries call DoUpdates in the foreground; "Refresh All Components" forces
                // every file to be downloaded again.
                mobContextMenu.MenuItems.Add(new MenuItem("Check for Updates", new EventHandler(RequestUpdate)));
                mobContextMenu.MenuItems.Add(new MenuItem("Refresh All Components", new EventHandler(RequestRefresh)));

                mobContextMenu.MenuItems.Add("-");
                mobContextMenu.MenuItems.Add(new MenuItem("About", new EventHandler(AboutBox)));
                // Exit tears down the tray and ends the message loop through ExitController.
                mobContextMenu.MenuItems.Add(new MenuItem("Exit", new EventHandler(ExitController)));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Polled by the timer. The "running" value counts only when at least one server process
        /// exists; otherwise the state is 0. The icon and menu change only when the state differs
        /// from LastisRunning. Example: the registry says "1" but no process is found, so the state
        /// is 0, the stopped icon is shown and Stop is disabled.
        /// </summary>
        private static void CheckIsRunning()
        {
            int isRunning = 0;
            Process[] WiRNSProcesses = GetWiRNSProcesses();
            if (WiRNSProcesses.Length > 0)
            {
                // Opens its own read-only key, so polling works even without write rights and does
                // not depend on the shared regKey.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", false);
                // Convert.ToInt16 throws on a non-numeric value; the exception goes to the caller.
                isRunning = Convert.ToInt16(regKey.GetValue("running", "0"));
                regKey.Close();
            }

            // LastisRunning starts at 9, which no state matches, so the first call always sets an
            // icon. Values other than 1, 0 and -1 are recorded here but do not change the icon.
            if (isRunning != LastisRunning)
            {
                LastisRunning = isRunning;
                if (isRunning == 1)
                {
                    // Icons are loaded from embedded resources and are only reloaded on a state
                    // change, not every second.
                    mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Running.ico"));
                    SetMenuState(true);
                }
                else if (isRunning == 0)
                {
                    mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Stopped.ico"));
                    SetMenuState(false);
                }
                else if (isRunning == -1)
                {
                    mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Starting.ico"));
                    SetMenuState(false);
                    // In transition, every listed item is disabled, then Start stays off and
                    // Restart is turned back on.
                    mobContextMenu.MenuItems[1].Enabled = false;
                    mobContextMenu.MenuItems[2].Enabled = true;
                }

                // Setting Visible again after changing the icon keeps the tray icon shown.
                mobNotifyIcon.Visible = true;
            }
        }

        /// <summary>
        /// Opens a management page for the clicked menu item. The page path comes from the item's
        /// caption, and unknown captions fall back to the index page. The shared process object is
        /// reused for every click; its FileName is reset to rundll32 first so the default handler
        /// applies when httpGet is empty.
        /// </summary>
        private static void openURL(Object sender, EventArgs e)
        {
            process.StartInfo.FileName = "rundll32.exe";
            process.StartInfo.UseShellExecute = true;

            MenuItem menuItem = (MenuItem)sender;
            // Fallback page for captions that do not match any case.
            string strURI = "/manage/index";

            switch (menuItem.Text.ToLower())
            {
                case "wirns":
                    strURI = "/manage/ConfigureWirns";
                    break;
                case "replays":
                    strURI = "/manage/ConfigureReplays";
                    break;
                case "schedules direct":
                    strURI = "/manage/ConfigureDataDirect";
                    break;
                case "ppv":
                    strURI = "/manage/ConfigurePPV";
                    break;
                case "channel remap":
                    strURI = "/manage/ConfigureRemap";
                    break;
                case "updater":
                    strURI = "/manage/ConfigureUpdater";
                    break;
                case "restart wirns server":
                    strURI = "/manage/RestartWirnsServer";
                    break;
                case "restart config":
                    strURI = "/manage/RestartConfigServer";
                    break;
                case "rotate logs":
                    strURI = "/manage/RotateLogs";
                    break;
                case "view log":
                    strURI = "/manage/ViewLogFile";
                    break;
                case "update guide":
                    strURI = "/manage/GuideUpdate";
                    break;
                case "force net connect(s)":
                    strURI = "/manage/ForceNetConnects";
                    break;
                case "rebuild todo":
                    strURI = "/manage/RebuildToDo";
                    break;
                case "rebuild replayguide":
                    strURI = "/manage/ReplayGuideUpdate";
                    break;
                case "channel guide":
                    strURI = "/manage/GuideServer";
                    break;
                case "replay guide":
                    strURI = "/manage/ReplayGuide";
                    break;
                case "to do":
                    strURI = "/manage/ToDoList";
                    break;
                case "recording schedule":
                    strURI = "/manage/RecordingSchedule";
                    break;
                case "show search":
                    strURI = "/manage/DoShowSearch";
                    break;
                case "isn lookup":
                    strURI = "/manage/RddnsLookup";
                    break;
                case "remote control":
                    strURI = "/remote/ShowRemote";
                    break;
                case "ivstracker":
                    strURI = "/manage/DoIVSTracker";
                    break;
                case "index":
                    strURI = "/manage/index";
                    break;
            }
            try
            {
                // The host part comes from the "wirnsip" registry value, read on each click.
                string strURL = "http://" + getwiRNSip() + strURI;
                // Every configuration page path contains "Configure", so all six go to a fixed
                // local address and port instead of the configured host.
                if (strURI.Contains("Configure"))
                {
                    strURL = "http://127.0.0.1:8923" + strURI;
                }

                // A configured program gets the URL as its only argument.
                if (httpGet != "")
                {
                    process.StartInfo.FileName = httpGet;
                    process.StartInfo.Arguments = strURL;
                }
                else
                {
                    // url.dll's FileProtocolHandler hands the URL to whatever the shell associates
                    // with it.
                    process.StartInfo.Arguments = "url.dll,FileProtocolHandler " + strURL;
                }
                // A failed launch is ignored and the menu simply does nothing.
                process.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the log with the configured viewer. A missing file or a failed launch is silently
        /// ignored.
        /// </summary>
        private static void ShowLog(Object sender, EventArgs e)
        {
            try
            {
                if (File.Exists(aPath + @"\wirns.log"))
                {
                    Process.Start(fileViewer, Path.Combine(aPath, "wirns.log"));
                }
            }
            catch { }
        }

        /// <summary>
        /// Same as ShowLog, for the debug log.
        /// </summary>
        private static void ShowDebugLog(Object sender, EventArgs e)
        {
            try
            {
                if (File.Exists(aPath + @"\wirns.debug.log"))
                {
                    Process.Start(fileViewer, Path.Combine(aPath, "wirns.debug.log"));
                }

            }
            catch { }
        }

        /// <summary>
        /// Opens the shell commands file in notepad, first creating an empty file when none exists
        /// so the editor opens an existing file.
        /// </summary>
        private static void EditShellCmds(Object sender, EventArgs e)
        {
            try
            {
                if (File.Exists(aPath + @"\shellcmds"))
                {
                    Process.Start("notepad.exe", Path.Combine(aPath, "shellcmds"));
                }
                else
                {
                    // File.Create returns an open stream; closing it at once releases the handle
                    // so the editor can save.
                    File.Create(aPath + @"\shellcmds").Close();
                    Process.Start("notepad.exe", Path.Combine(aPath, "shellcmds"));
                }
            }
            catch { }
        }

        /// <summary>
        /// Same create-then-edit pattern as EditShellCmds, for the provider configuration file.
        /// </summary>
        private static void EditIVSProviderConf(Object sender, EventArgs e)
        {
            try
            {
                if (File.Exists(aPath + @"\IVSProvider.conf"))
                {
                    Process.Start("notepad.exe", Path.Combine(aPath, "IVSProvider.conf"));
                }
                else
                {
                    File.Create(aPath + @"\IVSProvider.conf").Close();
                    Process.Start("notepad.exe", Path.Combine(aPath, "IVSProvider.conf"));
                }
            }
            catch { }
        }

        /// <summary>
        /// Stops the server and records whether the service path was used in iWasService, which
        /// tells StartService how to start it again. In service mode, a service already Stopped or
        /// StopPending means the process runs outside the service, so it is killed. Otherwise the
        /// code waits for CanStop and then stops the service, or kills the process if the service
        /// never becomes stoppable. Outside service mode it kills the process only when "running"
        /// is 1. "running" is set to -1 during the stop and 0 after.
        /// </summary>
        private static void StopService(Object sender, EventArgs e)
        {
            try
            {
                // The process list is taken before any branch; with an empty list, indexing [0]
                // throws and the catch ends the stop without effect.
                Process[] WiRNSProcesses = GetWiRNSProcesses();

                if (iDoService)
                {
                    mobServiceController.Refresh();

                    if (mobServiceController.Status.Equals(ServiceControllerStatus.Stopped) | mobServiceController.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        if (CanWriteReg) { regKey.SetValue("running", "-1"); }
                        // Kill returns at once; the one-second sleep gives the process time to
                        // exit before "running" is set to 0.
                        WiRNSProcesses[0].Kill();
                        Thread.Sleep(1000);
                        if (CanWriteReg) { regKey.SetValue("running", "0"); }
                        iWasService = false;
                    }
                    else
                    {

                        // Waits at most 25 rounds of 100 ms + 100 ms, about 5 seconds, for the
                        // service to accept a stop, blinking the icon meanwhile.
                        for (int i = 0; ((!mobServiceController.CanStop) && i < 25); i++)
                        {
                            mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Running.ico"));
                            Thread.Sleep(100);

                            mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Starting.ico"));
                            Thread.Sleep(100);
                        }

                        if (mobServiceController.CanStop)
                        {
                            if (CanWriteReg) { regKey.SetValue("running", "-1"); }
                            mobServiceController.Stop();
                            // Polls once a second until no server process remains, so
                            // RestartService's StartService sees a fully stopped server. This
                            // blocks the calling thread the whole time.
                            while (WiRNSProcesses.GetLength(0) > 0)
                            {
                                WiRNSProcesses = GetWiRNSProcesses();
                                Thread.Sleep(1000);
                            }
                            if (CanWriteReg) { regKey.SetValue("running", "0"); }
                            mobServiceController.Refresh();
                            // Records that the service path worked, so the next start goes through
                            // the service again.
                            iWasService = true;
                        }
                        else
                        {

                            if (CanWriteReg) { regKey.SetValue("running", "-1"); }
                            WiRNSProcesses[0].Kill();
                            Thread.Sleep(1000);
                            if (CanWriteReg) { regKey.SetValue("running", "0"); }
                            // The process had to be killed, so the next start launches the batch
                            // file instead of the service.
                            iWasService = false;
                        }
                    }
                }
                else if (Convert.ToInt16(regKey.GetValue("running", "0")) == 1)
                {
                    if (CanWriteReg) { regKey.SetValue("running", "-1"); }
                    WiRNSProcesses[0].Kill();
                    Thread.Sleep(1000);
                    if (CanWriteReg) { regKey.SetValue("running", "0"); }
                    iWasService = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the server the same way it was last stopped. If service mode is on and the last
        /// stop went through the service, the service is started, but only from Stopped. Otherwise
        /// the batch file in WiRNSProcess is run, but only when "running" reads 0. In both cases
        /// "running" becomes -1, and CheckIsRunning shows the transition icon until the state
        /// changes again.
        /// </summary>
        private static void StartService(Object sender, EventArgs e)
        {
            try
            {
                if (iDoService & iWasService)
                {
                    mobServiceController.Refresh();

                    if (mobServiceController.Status.Equals(ServiceControllerStatus.Stopped))
                    {
                        mobServiceController.Start();
                        // The "-1" written here is what the tray shows until the next state
                        // change.
                        if (CanWriteReg) { regKey.SetValue("running", "-1"); }

                        mobServiceController.Refresh();
                    }
                }
                else
                {
                    // Reading "running" uses regKey even without write rights, so a stale value of
                    // 1 prevents a process-mode start.
                    if (Convert.ToInt16(regKey.GetValue("running", "0")) == 0)
                    {
                        if (CanWriteReg) { regKey.SetValue("running", "-1"); }

                        WiRNSProcess.Refresh();
                        // Process.Start returns false when no new process was started.
                        if (!WiRNSProcess.Start())
                        {
                            MessageBox.Show("Not started");
                            StartService(sender, e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }

        /// <summary>
        /// StopService fully finishes before StartService runs; the service path waits for all
        /// processes to exit, and the kill path sleeps one second.
        /// </summary>
        private static void RestartService(Object sender, EventArgs e)
        {
            try
            {
                StopService(sender, e);
                StartService(sender, e);
            }
            catch { }
        }

        /// <summary>
        /// Shows the server version, read from the main library's assembly name in the application
        /// folder, together with the monitor and runtime versions. If the library cannot be loaded,
        /// the exception is logged and no box appears.
        /// </summary>
        private static void AboutBox(System.Object sender, EventArgs e)
        {
            try
            {
                // LoadFrom loads the assembly into this process only to read its version.
                Assembly asm = Assembly.LoadFrom(aPath + @"\Wirns_Main.dll");

                string Version = asm.GetName().Version.ToString();

                System.Text.StringBuilder strAbout = new System.Text.StringBuilder();
                strAbout.Append("WiRNS Service Controller/Monitor");
                strAbout.Append(vbCrLf);
                strAbout.Append(vbCrLf);
                strAbout.Append("(c) 2007 devuser1, devuser2");
                strAbout.Append(vbCrLf);
                strAbout.Append(vbCrLf);
                strAbout.Append("http://www.updates.example");
                strAbout.Append(vbCrLf);
                strAbout.Append(vbCrLf);
                strAbout.Append("WiRNS Version: ");
                strAbout.Append(Version);
                strAbout.Append(vbCrLf);
                strAbout.Append(vbCrLf);
                strAbout.Append("WiRNSMon Version: ");
                strAbout.Append(System.Reflection.Assembly.GetEntryAssembly().GetName().Version);
                strAbout.Append(vbCrLf);
                strAbout.Append(vbCrLf);
                strAbout.Append(".Net Version: ");
                strAbout.Append(System.Environment.Version);
                MessageBox.Show(strAbout.ToString(), "About WiRNSMon", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                strAbout = null;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }

        /// <summary>
        /// Each click opens a new modeless Security window; its errors are shown, not logged.
        /// </summary>
        private static void DoSecurity(System.Object sender, EventArgs e)
        {
            try
            {
                Form frm1 = new Security();
                frm1.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Menu-event adapter for the parameterless ExitController.
        /// </summary>
        private static void ExitController(Object sender, EventArgs e)
        {
            ExitController();
        }

        /// <summary>
        /// Shuts down the tray instance. The timer is stopped and disposed first so no further tick
        /// is scheduled, then the icon is hidden and disposed so it does not linger in the tray.
        /// The service controller is disposed only in service mode, and Application.Exit ends the
        /// message loop; errors are ignored. The command-line actions call it too, then end the
        /// process with Environment.Exit.
        /// </summary>
        private static void ExitController()
        {
            try
            {
                mobTimer.Stop();
                mobTimer.Dispose();
                mobNotifyIcon.Visible = false;
                mobNotifyIcon.Dispose();

                if (iDoService)
                {
                    mobServiceController.Dispose();
                }
                Application.Exit();
            }
            catch { }
        }

        /// <summary>
        /// Menu-event adapter for DoLiveLog.
        /// </summary>
        private static void LiveLog(Object sender, EventArgs e)
        {
            DoLiveLog();
        }

        /// <summary>
        /// Reuses the live log window while its handle exists. On first use LL1 is null, so the
        /// check throws and the catch creates the window; after the window is closed its handle is
        /// gone and a new one is made.
        /// </summary>
        private static void DoLiveLog()
        {
            try
            {
                if (!LL1.IsHandleCreated)
                {
                    LL1 = new LiveLog();
                }
            }
            catch
            {
                LL1 = new LiveLog();
            }

            // The window is resized, refreshed and shown every time, including when an existing
            // window is reused.
            LL1.ControlBox = true;
            LL1.AllResize();
            LL1.RefreshDisplay();
            LL1.Show();
        }

        private static void RequestUpdate(Object sender, EventArgs e)
        {
            DoUpdates(true, false);
        }

        private static void RequestRefresh(Object sender, EventArgs e)
        {
            DoUpdates(true, true);
        }

        /// <summary>
        /// Runs an update. It needs write rights and is throttled to once per minute through
        /// LastCheck. CheckForUpdates fills the temp folder and DeleteList; then the server is
        /// stopped if it was running, an optional backup is made, marked files are deleted,
        /// downloaded files are moved into place, and the server is restarted. When the monitor's
        /// own files arrive, it waits for the form to close, releases the lock, runs UpdateMon.bat
        /// and exits. ForeGround shows the form; allComponents forces every file to be downloaded
        /// again.
        /// </summary>
        private static void DoUpdates(bool ForeGround, bool allComponents)
        {
            if (CanWriteReg)
            {
                DateTime dtLastUpdate = getRegistryDate("LastCheck");

                DateTime dtNow = DateTime.Now;

                // Example: LastCheck is 10:00:30 and now is 10:01:00. One minute earlier is
                // 10:00:00, which is before LastCheck, so the comparison is negative and nothing
                // happens, not even the form.
                if (DateTime.Compare(dtNow.AddMinutes(-1), dtLastUpdate) >= 0)
                {
                    try
                    {
                        // LastCheck is written before the check runs, so a failed update still
                        // counts against the one-minute throttle.
                        regKeyUpdates.SetValue("LastCheck", DateTime.Now.ToString(culture.DateTimeFormat));
                    }
                    catch { }

                    bool restartService = false;
                    frm1 = new Updates();

                    // Set FrontEnd Parameters
                    if (ForeGround)
                    {
                        frm1.Show();
                        frm1.MaximizeBox = false;
                        frm1.MinimizeBox = false;
                        frm1.ControlBox = false;
                        frm1.EnableClose(false);
                        frm1.Enabled = true;
                    }

                    if (allComponents)
                        frm1.UpdateStatus("REFRESHING ALL COMPONENTS");
                    else
                        frm1.UpdateStatus("CHECKING FOR UPDATES");
                    frm1.UpdateStatus("Updater Version: " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString());
                    frm1.UpdateStatus(".Net Version: " + System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion().ToString());
                    frm1.UpdateStatus("Last Update Check: " + dtLastUpdate.ToString("G", culture.DateTimeFormat));
                    frm1.Refresh();

                    bool rerunWiRNSMon = false;
                    try
                    {
                        // True means something was downloaded into the temp folder or marked for
                        // deletion.
                        if (CheckForUpdates(frm1, allComponents))
                        {
                            frm1.UpdateStatus("New Updates Found");
                            frm1.Refresh();

                            // Stop WiRNS if running
                            int isRunning = Convert.ToInt16(regKey.GetValue("running", "0"));
                            if (isRunning == 1)
                            {
                                frm1.UpdateStatus("Stopping WiRNS");
                                frm1.Refresh();

                                StopService(null, EventArgs.Empty);
                                restartService = true;
                            }

                            // Create Backup Directory
                            if (DoBackup)
                            {
                                // The folder is named "Backup " plus a timestamp in yyyy-MM-dd
                                // HH.mm.ss form; this fixed-width form sorts chronologically as
                                // text, which the pruning below relies on.
                                string backupDirName = aPath + @"\" + @"Backup " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + @"\";
                                Directory.CreateDirectory(backupDirName);

                                // By now CheckForUpdates has already replaced the local manifest
                                // with a new one, so the backup covers the files named in the new
                                // manifest.
                                string strFile = aPath + @"\files3.txt";

                                if (File.Exists(strFile))
                                {
                                    StreamReader objReader = new StreamReader(strFile);

                                    try
                                    {
                                        frm1.UpdateStatus("Backing up current installation");
                                        frm1.Refresh();
                                        string sLine = objReader.ReadLine();
                                        do
                                        {
                                            // Blank lines and "#" comments are skipped. "delete"
                                            // and "option" lines use their second space-separated
                                            // token as the file path.
                                            if (sLine.Length > 0 && !sLine.StartsWith("#"))
                                            {
                                                string sLine1;
                                                if (sLine.ToLower().IndexOf("delete") == 0 | sLine.ToLower().IndexOf("option") == 0)
                                                    sLine1 = sLine.Split(new char[] { ' ' })[1];
                                                else
                                                    sLine1 = sLine;

                                                string sFile = sLine1.Replace(@"/", @"\");
                                                string sFileName = aPath + @"\" + sFile;
                                                string sBackupName = backupDirName + sFile;
                                                // Entries that resolve outside the application
                                                // folder, or that do not exist locally, are not
                                                // backed up.
                                                if (IsInsideFolder(aPath, sFileName) && File.Exists(sFileName))
                                                {
                                                    // Only the part before the first slash is created as
                                                    // a subfolder. Example: "Plugins/a.dll" creates
                                                    // Backup...\Plugins before the copy.
                                                    if (sLine1.IndexOf("/") > 0)
                                                    {
                                                        string dirName = backupDirName + sLine1.Substring(0, sLine1.IndexOf("/"));
                                                        if (!Directory.Exists(dirName))
                                                        {
                                                            Directory.CreateDirectory(dirName);
                                                        }
                                                    }

                                                    File.Copy(sFileName, sBackupName);
                                                }

                                            }
                                            sLine = objReader.ReadLine();
                                        } while (!(sLine == null));
                                    }
                                    catch (Exception ex)
                                    {
                                        frm1.UpdateStatus("ERROR Backing up current installation: " + vbCrLf + ex.Message.ToString());
                                        frm1.Refresh();
                                    }
                                    objReader.Close();
                                }
                                // Keeps only the newest MaxBackup backups. Example: five backup
                                // folders with MaxBackup 3 gives a loop bound of 2, so the two
                                // oldest in sorted order are deleted.
                                if (MaxBackup > 0)
                                {
                                    SortedList dirList = new SortedList();

                                    foreach (string dir in Directory.GetDirectories(aPath))
                                    {
                                        // IndexOf must be greater than zero because the full path
                                        // comes before the folder name; "Backup 20" matches
                                        // folders whose timestamp year starts with 20.
                                        if (dir.IndexOf("Backup 20") > 0)
                                        {
                                            dirList.Add(dir, dir);
                                        }
                                    }

                                    for (int i = 0; i < (dirList.Count - MaxBackup); i++)
                                    {
                                        frm1.UpdateStatus("Deleting old backup " + dirList.GetByIndex(i));
                                        frm1.Refresh();

                                        Directory.Delete((string)dirList.GetByIndex(i), true);
                                    }
                                }
                            }
                            if (DeleteList.Count > 0)
                            {
                                // Files marked by "delete" manifest lines are removed one by one;
                                // a failure is reported and the rest continue.
                                for (int i = 0; i <= DeleteList.Count; i++)
                                {
                                    if (i < DeleteList.Count)
                                    {
                                        frm1.UpdateStatus("Deleting: " + DeleteList[i]);
                                        frm1.Refresh();
                                        try
                                        {
                                            File.Delete((string)DeleteList[i]);
                                        }
                                        catch (Exception ex)
                                        {
                                            frm1.UpdateStatus("ERROR Deleting " + DeleteList[i] + " : " + vbCrLf + ex.Message.ToString());
                                            frm1.Refresh();
                                        }
                                    }
                                }
                            }

                            // Each temp subfolder mirrors a subfolder of the application folder,
                            // and each of its files replaces the file of the same relative name.
                            foreach (string dir in Directory.GetDirectories(tempPath))
                            {
                                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(dir);

                                foreach (System.IO.FileInfo fi in di.GetFiles("*.*"))
                                {
                                    string fileName = aPath + @"\" + di.Name + @"\" + fi.Name;

                                    if (File.Exists(fileName))
                                    {
                                        bool isReady = false;
                                        // Opening for append succeeds only once no other process
                                        // holds the file; it retries every 500 ms with no limit,
                                        // so a file that stays locked stalls the update here.
                                        while (!isReady)
                                        {
                                            try
                                            {
                                                FileStream strmFile;
                                                strmFile = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                                                strmFile.Close();
                                                isReady = true;
                                            }
                                            catch
                                            {
                                                Thread.Sleep(500);
                                            }
                                        }
                                    }

                                    try
                                    {
                                        if (File.Exists(fileName))
                                        {
                                            File.Delete(fileName);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        frm1.UpdateStatus("ERROR deleting " + fileName + " : " + vbCrLf + ex.Message.ToString());
                                        frm1.Refresh();
                                    }

                                    try
                                    {
                                        frm1.UpdateStatus("Updating " + fileName);
                                        frm1.Refresh();
                                        // The downloaded file's last-write time is the server's
                                        // Last-Modified time stamped by DownloadUpdatedFile.
                                        // File.Move keeps that time, and it is also stored in the
                                        // registry under "subfolder/name", so the next check sends
                                        // it as If-Modified-Since.
                                        DateTime fileDate = getFileDate(fi.FullName);
                                        // File.Move needs the target subfolder to exist; otherwise
                                        // the error is reported for that file only.
                                        File.Move(fi.FullName, fileName);
                                        regKeyUpdates.SetValue(di.Name + "/" + fi.Name, fileDate.ToString(culture.DateTimeFormat));
                                    }
                                    catch (Exception ex)
                                    {
                                        frm1.UpdateStatus("ERROR updating " + fileName + " : " + vbCrLf + ex.Message.ToString());
                                        frm1.Refresh();
                                    }
                                }
                            }

                            // Top-level temp files go straight into the application folder. The
                            // new manifest was already moved out of temp by CheckForUpdates, so it
                            // is not moved again.
                            System.IO.DirectoryInfo di2 = new System.IO.DirectoryInfo(tempPath);
                            {
                                foreach (System.IO.FileInfo fi in di2.GetFiles("*.*"))
                                {

                                    string fileName;

                                    // The running monitor's own executable cannot be overwritten,
                                    // so it is written under a "~" name and rerunWiRNSMon makes
                                    // DoUpdates hand over to UpdateMon.bat at the end.
                                    if (fi.Name == "WiRNSMon.exe")
                                    {
                                        fileName = aPath + @"\" + @"WiRNSMon.ex~";
                                        rerunWiRNSMon = true;
                                    }
                                    else
                                    {
                                        fileName = aPath + @"\" + fi.Name;
                                    }
                                    // The same applies to the monitor's symbol file.
                                    if (fi.Name == "WiRNSMon.pdb")
                                    {
                                        fileName = aPath + @"\" + @"WiRNSMon.pd~";
                                        rerunWiRNSMon = true;
                                    }
                                    try
                                    {
                                        if (File.Exists(fileName))
                                        {
                                            File.Delete(fileName);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        frm1.UpdateStatus("ERROR deleting " + fileName + " : " + vbCrLf + ex.Message.ToString());
                                        frm1.Refresh();
                                    }

                                    frm1.UpdateStatus("Updating " + fileName);
                                    frm1.Refresh();
                                    try
                                    {
                                        DateTime fileDate = getFileDate(fi.FullName);
                                        File.Move(fi.FullName, fileName);
                                        regKeyUpdates.SetValue(fi.Name, fileDate.ToString(culture.DateTimeFormat));
                                    }
                                    catch (Exception ex)
                                    {
                                        frm1.UpdateStatus("ERROR updating " + fileName + " : " + vbCrLf + ex.Message.ToString());
                                    }
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception that escapes the update steps aborts the remaining steps,
                        // but the server restart and completion below still run.
                        frm1.UpdateStatus("ERROR in doUpdates - ABORTING : " + vbCrLf + ex.ToString());
                    }

                    if (restartService)
                    {
                        frm1.UpdateStatus("Starting WiRNS");
                        StartService(null, EventArgs.Empty);
                    }

                    frm1.UpdateStatus("UPDATE CHECK COMPLETE" + (rerunWiRNSMon ? "\r\nClick Close to Update WiRNSMon" : ""));
                    frm1.EnableClose(true);
                    // In the background the form is closed at once; in the foreground the user
                    // closes it.
                    if (!ForeGround)
                        frm1.Close();

                    if (rerunWiRNSMon)
                    {
                        // Waits, while still processing UI messages, until no open form named
                        // "Updates" remains, so the user can read the log before the monitor
                        // exits.
                        while (Application.OpenForms["Updates"] != null)
                        {
                            Thread.Sleep(500);
                            Application.DoEvents();
                        }
                        try
                        {
                            Process WiRNSMon = new Process();
                            WiRNSMon.StartInfo.FileName = Application.StartupPath + "\\UpdateMon.bat";
                            WiRNSMon.StartInfo.UseShellExecute = true;
                            WiRNSMon.StartInfo.CreateNoWindow = false;
                            WiRNSMon.StartInfo.WorkingDirectory = Application.StartupPath;
                            WiRNSMon.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                            // The icon is removed and the lock released before the batch file
                            // runs, so the replacement monitor can take the lock.
                            mobNotifyIcon.Visible = false;
                            mobNotifyIcon.Dispose();
                            objMutex.Close();
                            WiRNSMon.Start();
                            Environment.Exit(0);
                        }
                        catch (Exception ex)
                        {
                            modMain.Log(ex.ToString());
                        }
                    }
                }//end if time ok
            }
            else
            {
                // Updates need to write file dates and LastCheck, so they are refused without
                // registry write rights.
                MessageBox.Show("Insufficient registry permission to run an Update.  Try invoking from WiRNS Menu.");
            }
        }

        /// <summary>
        /// Restores files from a folder laid out like the temp folder. Subfolder files go to
        /// matching subfolders of the application folder; top-level files go to WiRNSPath, with the
        /// monitor's own files under "~" names. Files are copied, not moved, so the source folder
        /// stays intact. Each copy is given its source's last-write time, which is also recorded in
        /// the registry when writable, so later update checks compare against the restored
        /// versions. The server is stopped first and started after.
        /// </summary>
        private static void Downgrade(string folder)
        {
            frm1 = new Updates();
            frm1.UpdateStatus("Attempting to restore WiRNS from " + folder);
            frm1.UpdateStatus("Stopping WiRNS...");
            Thread.Sleep(1000);
            StopService(null, EventArgs.Empty);

            foreach (string dir in Directory.GetDirectories(folder))
            {
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(dir);

                foreach (System.IO.FileInfo fi in di.GetFiles("*.*"))
                {
                    string fileName = aPath + @"\" + di.Name + @"\" + fi.Name;

                    // Same wait-until-writable loop as in DoUpdates, retrying every 500 ms with no
                    // limit.
                    if (File.Exists(fileName))
                    {
                        bool isReady = false;
                        while (!isReady)
                        {
                            try
                            {
                                FileStream strmFile;
                                strmFile = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                                strmFile.Close();
                                isReady = true;
                            }
                            catch
                            {
                                Thread.Sleep(500);
                            }
                        }
                    }

                    try
                    {
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        frm1.UpdateStatus("ERROR deleting " + fileName + " : " + vbCrLf + ex.Message.ToString());
                    }
                    try
                    {
                        frm1.UpdateStatus("Updating " + fileName);
                        DateTime fileDate = getFileDate(fi.FullName);
                        File.Copy(fi.FullName, fileName);

                        if (CanWriteReg)
                        {
                            regKeyUpdates.SetValue(di.Name + "/" + fi.Name, fileDate.ToString(culture.DateTimeFormat));
                        }

                        try
                        {
                            // Setting the file times to the source's time keeps getFileDate
                            // consistent with the registry entry for later update checks.
                            File.SetCreationTime(fileName, fileDate);
                            File.SetLastWriteTime(fileName, fileDate);
                        }
                        catch (Exception ex)
                        {
                            frm1.UpdateStatus("ERROR setting file dates for " + fileName + " : " + vbCrLf + ex.Message.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        frm1.UpdateStatus("ERROR updating " + fileName + " : " + vbCrLf + ex.Message.ToString());
                    }
                }
            }

            System.IO.DirectoryInfo di2 = new System.IO.DirectoryInfo(folder);
            {
                foreach (System.IO.FileInfo fi in di2.GetFiles("*.*"))
                {
                    string fileName;
                    if (fi.Name == "WiRNSMon.exe")
                    {
                        // WiRNSPath equals the startup path unless GetWiRNSPath has replaced it
                        // from the registry.
                        fileName = WiRNSPath + @"\" + @"WiRNSMon.ex~";
                    }
                    else
                    {
                        fileName = WiRNSPath + @"\" + fi.Name;
                    }
                    if (fi.Name == "WiRNSMon.pdb")
                    {
                        fileName = WiRNSPath + @"\" + @"WiRNSMon.pd~";
                    }
                    try
                    {
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        frm1.UpdateStatus("ERROR deleting " + fileName + " : " + vbCrLf + ex.Message.ToString());
                    }

                    frm1.UpdateStatus("Restoring " + fileName);
                    try
                    {
                        DateTime fileDate = getFileDate(fi.FullName);

                        File.Copy(fi.FullName, fileName);

                        if (CanWriteReg)
                        {
                            regKeyUpdates.SetValue(fi.Name, fileDate.ToString(culture.DateTimeFormat));
                        }

                        File.SetCreationTime(fileName, fileDate);
                        File.SetLastWriteTime(fileName, fileDate);
                    }
                    catch (Exception ex)
                    {
                        frm1.UpdateStatus("ERROR Restoring " + fileName + " : " + vbCrLf + ex.Message.ToString());
                    }
                }

            }
            frm1.UpdateStatus("Starting WiRNS");
            StartService(null, EventArgs.Empty);
            frm1.UpdateStatus("RESTORE COMPLETE");
            frm1.Close();
        }

        /// <summary>
        /// Host part of management URLs from the "wirnsip" value, read again on each call so
        /// changes take effect without a restart.
        /// </summary>
        private static string getwiRNSip()
        {
            string ip = Convert.ToString(regKey.GetValue("wirnsip", " "));
            return ip;
        }

        /// <summary>
        /// Enables or disables every item listed in MenuList to match Running, then sets Start
        /// (index 1) to the opposite. Example: Running true enables Stop and Restart and disables
        /// Start; false does the reverse.
        /// </summary>
        private static void SetMenuState(bool Running)
        {
            for (int i = 0; i <= MenuList.GetUpperBound(0); i++)
            {
                mobContextMenu.MenuItems[MenuList[i]].Enabled = Running;
            }

            if (Running)
            {
                mobContextMenu.MenuItems[1].Enabled = false;
            }
            else
            {
                mobContextMenu.MenuItems[1].Enabled = true;
            }
        }

        /// <summary>
        /// Decides whether the Windows service path is used. It requires an NT-family OS and a
        /// service whose start mode, read through WMI, is not "Disabled". A missing service makes
        /// the WMI Get throw; that is logged and iDoService stays false. A new controller is
        /// assigned on every call, and GetWiRNSProcess calls this each time it runs.
        /// </summary>
        private static void CheckServiceAllowed()
        {
            iDoService = false;

            OperatingSystem objOSInfo = Environment.OSVersion;
            PlatformID OSPlat = objOSInfo.Platform;

            if (OSPlat == PlatformID.Win32NT)
            {
                try
                {
                    mobServiceController = new ServiceController("WiRNS");
                    // WMI object path selecting the Win32_Service instance by the controller's
                    // service name.
                    string servicePath = "Win32_Service.Name='" + mobServiceController.ServiceName + "'";
                    ManagementObject service = new ManagementObject(servicePath);
                    service.Get();

                    if (service["StartMode"].ToString() != "Disabled")
                    {
                        iDoService = true;
                        try
                        {
                            // When the service is usable, also clears the PerfProc flag that
                            // disables process performance counters; failure, including a missing
                            // key or no write rights, is ignored.
                            RegistryKey regKeyPP = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PerfProc\Performance", true);
                            regKeyPP.SetValue("Disable Performance Counters", 0);
                            regKeyPP.Close();
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Timer tick: updates the tray state, then replaces the service controller with a fresh
        /// one. Setting Interval on a stopped non-repeating System.Timers.Timer arms it again, so
        /// this line schedules the next tick one second after this one finishes.
        /// </summary>
        public static void mobTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckIsRunning();
            try
            {
                if (iDoService)
                {
                    mobServiceController.Refresh();
                    mobServiceController.Close();
                    mobServiceController = new ServiceController("WiRNS");
                }
            }
            catch (Exception ex)
            {
                // Errors are shown in a message box from the timer's thread-pool thread, and
                // polling continues.
                MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            }
            mobTimer.Interval = 1000;
        }

        /// <summary>
        /// Replaces WiRNSPath with the registry's StartupPath value when one is stored; otherwise
        /// it keeps the startup folder.
        /// </summary>
        public static void GetWiRNSPath()
        {
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration");

            if ((string)regKey.GetValue("StartupPath") != null)
            {
                WiRNSPath = (string)regKey.GetValue("StartupPath", aPath);
            }
            regKey.Close();
        }

        /// <summary>
        /// Downloads a new manifest when the server has one, checks that its first line is the
        /// expected header, and moves it into place. It then reads the local manifest, which may be
        /// new or unchanged, line by line. "delete" lines add existing files to DeleteList;
        /// "option" lines are conditional; every other line is a relative file path to check
        /// against its local last-write time. Downloads go into tempPath. Returns true if anything
        /// was downloaded or marked; any failure while reading the manifest returns false.
        /// </summary>
        private static bool CheckForUpdates(Updates frm1, bool allComponents)
        {
            bool uChanged = false;

            if (Directory.Exists(tempPath))
            {
                // The temp folder is emptied first so files left from an earlier run are never
                // installed.
                Directory.Delete(tempPath, true);
            }
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            try
            {
                DoBackup = Convert.ToBoolean(regKeyUpdates.GetValue("DoBackup", "false"));
                MaxBackup = Convert.ToInt32(regKeyUpdates.GetValue("MaxBackup", "0"));
            }
            catch
            {
                // A non-boolean or non-numeric stored value turns backups off instead of failing
                // the update.
                DoBackup = false;
                MaxBackup = 0;
            }

            frm1.UpdateStatus("Checking File Manifest");
            string sFileName = "files3.txt";
            DateTime fileDate;
            string sFullFile = aPath + @"\" + sFileName;


            if (!File.Exists(sFullFile))
            {
                // With no local manifest, startDate is the fallback, so the server copy counts as
                // newer.
                fileDate = startDate;
            }
            else
            {
                if (allComponents)
                {
                    // For a full refresh a fixed early time is used, so every server file counts
                    // as newer and is fetched again.
                    fileDate = new DateTime(2005, 07, 10);
                }
                else
                {
                    fileDate = getFileDate(sFullFile);
                }
            }

            uChanged = GetUpdatedFile(sFileName, ref fileDate, frm1, sFullFile);

            if (uChanged)
            {
                uChanged = false;
                frm1.UpdateStatus("New File Manifest found");
                frm1.Refresh();
                //Check Manifest for purported validity
                try
                {
                    StreamReader objReader = new StreamReader(tempPath + sFileName);
                    string sLine = objReader.ReadLine();
                    // A downloaded manifest whose first line is not the expected header is
                    // rejected and nothing is updated; it stays in temp and is removed on the next
                    // run.
                    if (sLine == null || !(sLine.StartsWith("# List of current WiRNS files")))
                    {
                        frm1.UpdateStatus("Invalid new File Manifest found");
                        frm1.Refresh();
                        objReader.Close();
                        return false;
                    }
                    objReader.Close();
                }
                catch (Exception ex)
                {
                    frm1.UpdateStatus("ERROR Validating File Manifest: " + vbCrLf + ex.Message.ToString());
                    frm1.Refresh();
                    return false;
                }

                try
                {
                    if (File.Exists(sFullFile))
                    {
                        File.Delete(sFullFile);
                    }
                    File.Move(tempPath + sFileName, sFullFile);
                }
                catch (Exception ex)
                {
                    frm1.UpdateStatus("ERROR Getting File Manifest: " + vbCrLf + ex.Message.ToString());
                    frm1.Refresh();
                    return false;
                }
                // The manifest's server time is stored like every other file's.
                regKeyUpdates.SetValue(sFileName, fileDate.ToString(culture.DateTimeFormat));
            }

            if (File.Exists(sFullFile))
            {
                try
                {
                    StreamReader objReader = new StreamReader(sFullFile);
                    int deletedFileCount = 0;

                    string sLine = objReader.ReadLine();
                    do
                    {
                        string sFileToDelete; string sFile; string sString;
                        if (sLine.Length > 0 && !sLine.StartsWith("#"))
                        {
                            if (sLine.ToLower().IndexOf("delete") == 0)
                            {
                                // Substring(7) skips "delete" and the following space. Example:
                                // "delete old/a.dll" marks aPath\old\a.dll, but only if it lies
                                // inside the application folder and exists.
                                sFileToDelete = aPath + @"\" + sLine.Substring(7).Replace(@"/", @"\");
                                if (IsInsideFolder(aPath, sFileToDelete) && File.Exists(sFileToDelete))
                                {
                                    DeleteList.Add(sFileToDelete);
                                    frm1.UpdateStatus(sFileToDelete + ((string)" marked for DELETE"));
                                    frm1.Refresh();
                                    deletedFileCount++;
                                    uChanged = true;

                                }
                            }
                            else
                            {
                                // "option file cond" fetches file only when cond already exists
                                // locally. "option file" with two tokens fetches file only when it
                                // already exists. Otherwise the line becomes "skip".
                                if (sLine.ToLower().IndexOf("option") == 0)
                                {
                                    string[] sResult = sLine.Split(new char[] { ' ' });
                                    if (sResult.Length > 2)
                                        sString = sResult[2];
                                    else
                                        sString = sResult[1];

                                    sFile = aPath + @"\" + sString.Replace(@"/", @"\");
                                    if (File.Exists(sFile))
                                    {
                                        sLine = sResult[1];
                                    }
                                    else
                                    {
                                        sLine = "skip";
                                    }
                                }

                                if (sLine != "skip")
                                {
                                    // The relative path keeps its forward slashes because it is
                                    // also the URL path relative to UpdateServerPath.
                                    sFileName = sLine;
                                    sFile = sFileName.Replace(@"/", @"\");
                                    sFullFile = aPath + @"\" + sFile;
                                    frm1.UpdateStatus("Checking " + sFile);
                                    frm1.Refresh();

                                    // fileDate is reset for each entry because GetUpdatedFile
                                    // overwrites it by reference with the server time.
                                    if (allComponents)
                                    {
                                        fileDate = new DateTime(2005, 07, 10);
                                    }
                                    else
                                    {
                                        fileDate = getFileDate(sFullFile);
                                    }

                                    // IsInsideFolder is checked first, so entries that resolve
                                    // outside the application folder are never requested.
                                    if (IsInsideFolder(aPath, sFullFile) && GetUpdatedFile(sFileName, ref fileDate, frm1, sFullFile))
                                    {
                                        frm1.UpdateStatus("New Version of " + sFile + " received");
                                        frm1.Refresh();
                                        uChanged = true;
                                    }
                                }
                            }
                        }
                        sLine = objReader.ReadLine();
                    } while (!(sLine == null));
                    objReader.Close();
                }
                catch (Exception ex)
                {
                    frm1.UpdateStatus("ERROR during Update.  ABORTING : " + vbCrLf + ex.Message.ToString());
                    frm1.Refresh();
                    return false;
                }
            }

            return uChanged;
        }

        /// <summary>
        /// True when path resolves inside basePath. A separator is appended to the base so a
        /// sibling with the same prefix does not match. Example: base C:\App and path
        /// C:\AppOld\x.dll become C:\App\ and C:\AppOld\x.dll, which do not match. Comparison
        /// ignores case, and a path that GetFullPath rejects returns false.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            try
            {
                string fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks and then downloads. The check updates lastCheck by reference to the server's
        /// Last-Modified time, and the download stamps the file with it. It returns true only when
        /// the download did not throw, since a second download failure throws.
        /// </summary>
        private static bool GetUpdatedFile(string FileName, ref System.DateTime lastCheck, Updates frm1, string FullFileName)
        {
            bool retValue = false;

            if (CheckUpdatedFile(FileName, ref lastCheck, frm1, FullFileName))
            {
                DownloadUpdatedFile(FileName, lastCheck, frm1, FullFileName);
                retValue = true;
            }
            return retValue;
        }

        /// <summary>
        /// Default overload: allows one retry.
        /// </summary>
        private static bool CheckUpdatedFile(string FileName, ref System.DateTime lastCheck, Updates frm1, string FullFileName)
        {
            return CheckUpdatedFile(FileName, ref lastCheck, frm1, FullFileName, true);
        }

        /// <summary>
        /// Sends a conditional GET with If-Modified-Since set to the local time converted to UTC. A
        /// 304 reply arrives as a WebException and returns false. A 200 reply returns true, with
        /// lastCheck moved to the server time, only when Last-Modified is later than lastCheck.
        /// Other errors are reported, retried once after a second, and then thrown. Example: local
        /// file at 10:00, server at 12:00 gives 200, the result is true, and lastCheck becomes
        /// 12:00.
        /// </summary>
        private static bool CheckUpdatedFile(string FileName, ref System.DateTime lastCheck, Updates frm1, string FullFileName, bool retry)
        {
            Uri objUri = new Uri(UpdateServerPath + FileName);
            HttpWebRequest objRequest = (HttpWebRequest)HttpWebRequest.Create(objUri);
            objRequest.Method = "GET";
            objRequest.UserAgent = "Mozilla/5.0 (X11; U; Linux i786; en-US; rv:1.5) Gecko/20040130 Firebox/0.8";
            objRequest.Accept = "text/html";
            objRequest.KeepAlive = false;
            objRequest.Headers.Add("Cache-Control", "no-cache");
            // HttpWebRequest sends this header in the standard HTTP-date form, which is UTC-based.
            objRequest.IfModifiedSince = lastCheck.ToUniversalTime();

            HttpWebResponse objResponse;

            try
            {
                objResponse = (HttpWebResponse)objRequest.GetResponse();
                if (DateTime.Compare(lastCheck, objResponse.LastModified.ToLocalTime()) < 0)
                {
                    lastCheck = objResponse.LastModified.ToLocalTime();
                    // Only the headers are used, so the response is closed right away on both
                    // paths.
                    objResponse.Close();

                    return true;
                }
                objResponse.Close();
            }

            catch (Exception ex)
            {
                // Http 304 generates an error

                if (ex is WebException && (((WebException)ex).Response != null && ((HttpWebResponse)((WebException)ex).Response).StatusCode == HttpStatusCode.NotModified))
                    return false;

                frm1.UpdateStatus("ERROR checking: " + FileName + " : " + vbCrLf + ex.Message.ToString());
                frm1.Refresh();

                if (retry)
                {
                    Thread.Sleep(1000);
                    frm1.UpdateStatus("Attemping checking: " + FileName + " one more time.");
                    frm1.Refresh();
                    return CheckUpdatedFile(FileName, ref lastCheck, frm1, FullFileName, false);
                }
                else
                {
                    // Throwing after the retry makes CheckForUpdates abort the whole update
                    // instead of installing a partial set.
                    throw new Exception("Couldn't check file");
                }
            }
            return false;
        }

        private static void DownloadUpdatedFile(string FileName, System.DateTime lastCheck, Updates frm1, string FullFileName)
        {
            DownloadUpdatedFile(FileName, lastCheck, frm1, FullFileName, true);
        }

        /// <summary>
        /// Downloads a relative file name, resolved against UpdateServerPath as WebClient's base
        /// address, to the same relative path under tempPath. The file's times are then set to
        /// lastCheck, which is later read back as its version time. It retries once after a second,
        /// then throws.
        /// </summary>
        private static void DownloadUpdatedFile(string FileName, System.DateTime lastCheck, Updates frm1, string FullFileName, bool retry)
        {
            try
            {
                WebClient objClient = new WebClient();
                objClient.BaseAddress = UpdateServerPath;


                // Only the part before the first slash becomes a subfolder of tempPath, so entries
                // one folder deep are supported.
                if (FileName.IndexOf("/") > 0)
                {
                    string dirName = tempPath + FileName.Substring(0, FileName.IndexOf("/"));
                    if (!Directory.Exists(dirName))
                    {
                        Directory.CreateDirectory(dirName);
                    }
                }

                string fileName = tempPath + FileName.Replace("/", "\\");

                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                frm1.UpdateStatus("Downloading: " + FileName);
                frm1.Refresh();

                objClient.DownloadFile(FileName, fileName);

                // These times carry the server's Last-Modified time through File.Move into the
                // installed file.
                File.SetCreationTime(fileName, lastCheck);
                File.SetLastAccessTime(fileName, lastCheck);
                File.SetLastWriteTime(fileName, lastCheck);
            }
            catch (Exception ex)
            {
                frm1.UpdateStatus("ERROR Downloading: " + FileName + " : " + vbCrLf + ex.Message.ToString());
                frm1.Refresh();
                if (retry)
                {
                    Thread.Sleep(1000);
                    frm1.UpdateStatus("Attemping download for: " + FileName + " one more time.");
                    frm1.Refresh();
                    DownloadUpdatedFile(FileName, lastCheck, frm1, FullFileName, false);
                }
                else
                {
                    throw new Exception("Couldn't download file");
                }
            }
            return;
        }

        /// <summary>
        /// Reads a stored time string, defaulting to a fixed early time when the value is missing.
        /// Parsing tries the stored culture's format first, since values are written with it, then
        /// the current culture, then DateTime.Parse, and finally startDate. A non-string registry
        /// value makes the cast throw, and the default string is parsed instead.
        /// </summary>
        private static DateTime getRegistryDate(string regValue)
        {
            DateTime date = DateTime.Now;
            string sDate = "2005-07-10 23:59:59";
            try
            {
                sDate = (string)regKeyUpdates.GetValue(regValue, "2005-07-10 23:59:59");
            }
            catch
            {
            }
            try
            {
                date = (DateTime)System.Convert.ToDateTime(sDate, culture.DateTimeFormat);
            }
            catch
            {
                try
                {
                    date = Convert.ToDateTime(sDate);
                }
                catch
                {
                    try
                    {
                        date = DateTime.Parse(sDate);
                    }
                    catch
                    {
                        date = startDate;
                    }
                }
            }
            return date;
        }

        /// <summary>
        /// Returns a file's last-write time. For a missing file File.GetLastWriteTime does not
        /// throw but returns its fixed placeholder time, earlier than any real file, so a missing
        /// file counts as outdated. The fallback time is used only when the call throws.
        /// </summary>
        private static DateTime getFileDate(string file)
        {
            DateTime date = new DateTime(2005, 07, 10);
            try
            {
                date = File.GetLastWriteTime(file);
            }
            catch
            {
                // Do nothing
            }
            return date;
        }

        /// <summary>
        /// Closes the service controller when the message loop ends; when none was created the null
        /// reference is swallowed.
        /// </summary>
        public static void OnApplicationExit(object sender, EventArgs e)
        {
            try
            {
                mobServiceController.Close();
            }
            catch { }
        }

        /// <summary>
        /// Appends one line to wirnsmon.log in the application folder, creating the file when
        /// needed. The file is opened and closed on each call, so earlier entries are on disk even
        /// if the process dies. Write failures propagate to the caller.
        /// </summary>
        public static void Log(string message)
        {
            string pathName = aPath + @"\wirnsmon.log";
            using (StreamWriter w = File.AppendText(pathName))
            {
                w.WriteLine(message);
            }
        }

        /// <summary>
        /// Starts true, so the first start tries the service when service mode is on; StopService
        /// then sets it to match how the server was actually stopped.
        /// </summary>
        private static bool iWasService = true;

        private static string vbCrLf = "\r\n";

        /// <summary>
        /// Application folder: base for the lock, logs, manifest, installed files and backups.
        /// </summary>
        public static string aPath = Application.StartupPath;
        /// <summary>
        /// Target of top-level files restored by Downgrade; replaced by GetWiRNSPath when the
        /// registry holds a StartupPath.
        /// </summary>
        public static string WiRNSPath = Application.StartupPath;

        /// <summary>
        /// Must end with a slash, because file names are appended to it and resolved against it as
        /// a base address.
        /// </summary>
        private static string UpdateServerPath = "http://www.updates.example/Updater3/";
        /// <summary>
        /// Ends with a separator so relative names are appended directly, for example tempPath +
        /// "files3.txt".
        /// </summary>
        private static string tempPath = Application.StartupPath + @"\" + @"temppath" + @"\";

        /// <summary>
        /// Menu positions toggled by SetMenuState; they follow the item order in CreateMenu,
        /// separators included.
        /// </summary>
        private static int[] MenuList = new int[] { 0, 1, 2, 4, 6, 15, 16, 17, 18, 19, 20, 21, 22, 23 };

        /// <summary>
        /// Process-mode handle; GetWiRNSProcess points its StartInfo at the startup batch file, and
        /// StartService launches it.
        /// </summary>
        private static System.Diagnostics.Process WiRNSProcess = new System.Diagnostics.Process();
        /// <summary>
        /// Reused by every openURL click.
        /// </summary>
        private static System.Diagnostics.Process process = new System.Diagnostics.Process();
        /// <summary>
        /// Cleared in Main when the registry cannot be written; it guards every write and the whole
        /// update path.
        /// </summary>
        private static bool CanWriteReg = true;
        /// <summary>
        /// 9 matches no state, which forces the first CheckIsRunning call to set the icon and menu.
        /// </summary>
        private static int LastisRunning = 9;
        /// <summary>
        /// Files to delete, filled by CheckForUpdates and consumed by DoUpdates.
        /// </summary>
        private static System.Collections.ArrayList DeleteList = new System.Collections.ArrayList();
        /// <summary>
        /// Current culture with user overrides, fixed at startup; every stored time is written and
        /// first parsed with its format.
        /// </summary>
        private static CultureInfo culture = new CultureInfo(CultureInfo.CurrentCulture.Name, true);
        /// <summary>
        /// Fallback time used when there is no local manifest or a stored time cannot be parsed.
        /// </summary>
        private static DateTime startDate = new DateTime(2005, 7, 10);
    }
}
