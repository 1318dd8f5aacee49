/*
 * Holds the service's settings as public fields and moves them to and from the registry key
 * Software\WiRNS\configuration under HKEY_LOCAL_MACHINE. The constructor loads the values into the
 * fields only when that key's configured value is the text "true"; otherwise every field keeps its
 * initializer. Save writes most fields back to the same key as strings, with booleans lowercased
 * so they load again. Values are always stored as text, and the constructor casts each one to
 * String and parses it, so the two methods must agree on names and formats.
 */
using System;
using Microsoft.Win32;

namespace WiRNS
{
    /// <summary>
    /// Every value is stored under a fixed name. Most match the field, but some do not: ivsmIPPort
    /// is stored as IVSMagic, forceGNC as ForceGetNextCall, logLimit as MaxLogBackups, showCGtodo
    /// as PersonalToDo and showRecent as ShowRecentRec.
    /// </summary>
    public class Configuration
    {
        // Public variables
        public Int32 wirnsportnum;
        /// <summary>
        /// The numeric ports are set only by the constructor, which parses wirnsport and ispport.
        /// Save writes the string forms, so changing only a number field is not saved.
        /// </summary>
        public Int32 ispportnum;
        public Boolean doUserTimeZone;
        public Boolean backupDB;
        public Boolean DDaddZIP;
        public Boolean awayMode;
        public Boolean configured;
        public Boolean upnpServer;
        public Boolean showPriorities;
        public Boolean showClawfoot;
        public Boolean ServeMaxDescription;
        public Boolean ServeMaxAvailDescription;
        public Int32 Offset1;
        public Boolean IVSTracker;
        public Boolean forceGNC;
        public Boolean doVoopliUpdate;
        
                 public String wirnsip = "";
                 public String wirnsport = "";
                 public String dnsserver = "";
                 public String ispport = "";
                 public String StreamPort = "";
                 public String ivsmIPPort = "";
                 /// <summary>
                 /// Field initializers are the values in use when the key is not marked configured.
                 /// Some constructor fallbacks differ from them: DoServeGuideData starts true, but
                 /// a configured key without that value loads false.
                 /// </summary>
                 public String IVSCategory = "Uncategorized";
                 /// <summary>
                 /// Three login and password slots. Save and the constructor index 0 to 2, so both
                 /// arrays must keep at least three elements.
                 /// </summary>
                 public String[] datadirectlogin = { "", "", "" };
                 public String[] datadirectpassword = { "", "", "" };
                 /// <summary>
                 /// Starts empty and is filled only by the constructor. Save does not write it.
                 /// </summary>
                 public String[] ZipCode = new String[0];
                 public String UserTimeZone = "";
                 public Int32 datadirectdays = 14;
                 public String cgUpdateTime = "";
                 public String serialNumber = "";
                 public String uuid = "";
                 public String upnpHost = "";
                 public Boolean DoServeGuideData = true;
                 public Int32 Offset2 = 1000;
                 public Int32 Offset3 = 2000;
                 public Int32 logLimit = 5;
                 public Boolean doFileWatcher = true;
                 public Boolean doPoopliUpdate = true;
                 public Int32 JITFactor = 1;
                 public Boolean showCGtodo = true;
                 public Boolean showRecent = true;
                 public Boolean updateFlags = true;
                         /// <summary>
                         /// Also the fallback when the stored ntpip is missing, since the
                         /// constructor passes this field as the default.
                         /// </summary>
                         public String ntpip = "pool.ntp.org";
                         public String wirnsdomain = "replaytv.net";



        // ReplayTV domain variables
        public String rddns_production = "backup.rddns.cc";
        /// <summary>
        /// The four production names are rebuilt from wirnsdomain when a configured key is loaded.
        /// The other host fields here always keep these literals.
        /// </summary>
        public String production = "production.replaytv.net";
        public String production_1 = "production-1.replaytv.net";
        public String production_2 = "production-2.replaytv.net";
        public String production_backup = "production-backup.replaytv.net";
        public String rddns_rns = "backup.rddns.cc";
        public String production_hd_pcdvr = "production.hd.pcdvr.replaytv.net";
        public String production_1_hd_pcdvr = "production-1.hd.pcdvr.replaytv.net";
        public String production_2_hd_pcdvr = "production-2.hd.pcdvr.replaytv.net";
        public String rns = "rns.replaytv.net";
        public String rns_1 = "rns-1.replaytv.net";
        public String rns_2 = "rns-2.replaytv.net";
        public String rns_backup = "rns-backup.replaytv.net";
        public String ntp_rns = "ntp-rns.replaytv.net";
        public String poopli = "www.poopli.com";
        public String ivsbase = "www.ivsbase.com";
        public String voopli = "guide-mirror.example";
   

        /// <summary>
        /// Opens the key with write access, or creates it if missing, then overwrites each value.
        /// Values it never writes, such as configured, ZipCode, cgUpdateTime, serialNumber, uuid
        /// and wirnsdomain, keep whatever the key already holds.
        /// </summary>
        public void Save()
        {
            WiRNSMain.WiRNSLogger.Log("Saving configuration");
            RegistryKey rKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
            if (rKey == null) { rKey = Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\configuration"); }
            rKey.SetValue("wirnsip", wirnsip);
            rKey.SetValue("wirnsport",  wirnsport);
            rKey.SetValue("ntpip", ntpip);
            rKey.SetValue("IVSMagic", ivsmIPPort);
            rKey.SetValue("IVSCategory", IVSCategory);
            rKey.SetValue("UserTimeZone", UserTimeZone);
            // bool.ToString gives "True" or "False". Lowercasing matters for backupDB and
            // configured, which the constructor compares with "true" exactly. Convert.ToBoolean
            // accepts either case.
            rKey.SetValue("doUserTimeZone", doUserTimeZone.ToString().ToLower());
            rKey.SetValue("ispport", ispport);
            rKey.SetValue("dnsserver", dnsserver);
            
            // Non web based servers
            rKey.SetValue("StreamPort", StreamPort);

            // DataDirect service info
            rKey.SetValue("datadirectlogin", datadirectlogin[0]);
            rKey.SetValue("datadirectpassword", datadirectpassword[0]);
            rKey.SetValue("datadirectlogin1", datadirectlogin[1]);
            rKey.SetValue("datadirectpassword1", datadirectpassword[1]);
            rKey.SetValue("datadirectlogin2", datadirectlogin[2]);
            rKey.SetValue("datadirectpassword2", datadirectpassword[2]);
            rKey.SetValue("backupDB", backupDB.ToString().ToLower());
            // Stored as text, like every other number, because the constructor casts each value to
            // String before parsing.
            String daysText = datadirectdays.ToString();
            rKey.SetValue("datadirectdays", daysText);
            rKey.SetValue("DDaddZIP", DDaddZIP.ToString().ToLower());
            rKey.SetValue("awayMode", awayMode.ToString().ToLower());
            rKey.SetValue("upnpServer", upnpServer.ToString().ToLower());
            rKey.SetValue("upnpHost", upnpHost);
            rKey.SetValue("showPriorities", showPriorities.ToString().ToLower());
            rKey.SetValue("showClawfoot", showClawfoot.ToString().ToLower());

            // Serve guide data to Poopli
            rKey.SetValue("DoServeGuideData", DoServeGuideData.ToString().ToLower());
            rKey.SetValue("ServeMaxDescription", ServeMaxDescription.ToString().ToLower());
            rKey.SetValue("ServeMaxAvailDescription", ServeMaxAvailDescription.ToString().ToLower());
            rKey.SetValue("Offset1", Offset1.ToString());
            rKey.SetValue("Offset2", Offset2.ToString());
            rKey.SetValue("Offset3", Offset3.ToString());
            rKey.SetValue("IVSTracker", IVSTracker.ToString().ToLower());
            rKey.SetValue("ForceGetNextCall", forceGNC.ToString().ToLower());
            rKey.SetValue("MaxLogBackups", logLimit.ToString().ToLower());
            rKey.SetValue("doFileWatcher", doFileWatcher.ToString().ToLower());
            rKey.SetValue("doPoopliUpdate", doPoopliUpdate.ToString().ToLower());
            rKey.SetValue("JITFactor", JITFactor.ToString());
            rKey.SetValue("PersonalToDo", showCGtodo.ToString().ToLower());
            rKey.SetValue("ShowRecentRec", showRecent.ToString().ToLower());
            rKey.SetValue("UpdateFlags", updateFlags.ToString().ToLower());
            rKey.SetValue("doVoopliUpdate", doVoopliUpdate.ToString().ToLower());
            rKey.Close();
            WiRNSMain.WiRNSLogger.Log("New configuration saved.");
        }

        /// <summary>
        /// Runs as soon as an instance is created, so any new Configuration reflects the registry
        /// at that moment. The key is opened with write access.
        /// </summary>
        public Configuration()
        {
            //set up the registry
            WiRNSMain.WiRNSLogger.Log("Loading configuration");
            RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"Software\WiRNS\configuration", true);
            // The comparison is exact, so a stored "True" counts as unconfigured and only defaults
            // load.
            if ((String)configKey.GetValue("configured", "false") == "true")
            {
                // set the configured flag
                configured = true;
                // The flag is written back in lowercase, which is the form this comparison needs.
                configKey.SetValue("configured", "true".ToLower());

                wirnsip = (String)configKey.GetValue("wirnsip", "");
                wirnsport = (String)configKey.GetValue("wirnsport", "80");
                //convert the registry value to a number
                try
                {
                    // A bad port does not stop loading. For example, "80a" fails to parse, is
                    // logged, and wirnsportnum becomes 0 while wirnsport keeps "80a".
                    wirnsportnum = Convert.ToInt32(wirnsport);
                }
                catch
                {
                    WiRNSMain.DebugLogger.Log("Invalid server port: " + wirnsport);
                    wirnsportnum = 0;
                }
                dnsserver = (String)configKey.GetValue("dnsserver", "");
                ispport = (String)configKey.GetValue("ispport", "0");
                //convert the registry value to a number
                try
                {
                    ispportnum = Convert.ToInt32(ispport);
                }
                catch
                {
                    WiRNSMain.DebugLogger.Log("Invalid Secondary Web Server port: " + ispport);
                    ispportnum = 0;
                }
                // The fallback includes a host and a port separated by a colon, the form the field
                // name suggests.
                ivsmIPPort = (String)configKey.GetValue("IVSMagic", "none_found:8080");
                IVSCategory = (String)configKey.GetValue("IVSCategory", "Uncategorized");
                

                // Non HTTP-based servers
                StreamPort = (String)configKey.GetValue("StreamPort", "0");              
                
                
                
                // DataDirect
                datadirectlogin[0] = (String)configKey.GetValue("datadirectlogin", "");
                datadirectpassword[0] = (String)configKey.GetValue("datadirectpassword", "");
                datadirectlogin[1] = (String)configKey.GetValue("datadirectlogin1", "");
                datadirectpassword[1] = (String)configKey.GetValue("datadirectpassword1", "");
                datadirectlogin[2] = (String)configKey.GetValue("datadirectlogin2", "");
                datadirectpassword[2] = (String)configKey.GetValue("datadirectpassword2", "");
                // The postal codes whose lineups the logins fetch, separated by commas.
                ZipCode = ((String)configKey.GetValue("ZipCode", "")).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                String temp = (String)configKey.GetValue("datadirectdays", "14");
                // Unlike the two ports, a non-numeric value here throws out of the constructor, as
                // do the Offset, MaxLogBackups and JITFactor parses below.
                datadirectdays = Convert.ToInt32(temp);
                DDaddZIP = Convert.ToBoolean((String)configKey.GetValue("DDaddZIP", "false".ToLower()));
                // Matched by exact text rather than Convert.ToBoolean, so only lowercase "true"
                // turns it on.
                if ((String)configKey.GetValue("backupDB", "false") == "true")
                {
                    backupDB = true;
                }
                else
                {
                    backupDB = false;
                }
                
                
                
                // Read but never written by Save, so this value persists only through whatever
                // else writes the key.
                cgUpdateTime = (String)configKey.GetValue("cgUpdateTime", "");

                ntpip = (String)configKey.GetValue("ntpip", ntpip);                
                UserTimeZone = (String)configKey.GetValue("UserTimeZone", "");                
                // Convert.ToBoolean accepts "true" or "false" in any case and throws on any other
                // text, such as "yes".
                doUserTimeZone = Convert.ToBoolean((String)configKey.GetValue("doUserTimeZone", "false".ToLower()));
                awayMode = Convert.ToBoolean((String)configKey.GetValue("awayMode", "false".ToLower()));
                serialNumber = (String)configKey.GetValue("serialNumber", "");
                uuid = (String)configKey.GetValue("uuid", "");
                upnpServer = Convert.ToBoolean((String)configKey.GetValue("upnpServer", "false".ToLower()));
                upnpHost = (String)configKey.GetValue("upnpHost", "");
                showPriorities = Convert.ToBoolean((String)configKey.GetValue("showPriorities", "false".ToLower()));
                showClawfoot = Convert.ToBoolean((String)configKey.GetValue("showClawfoot", "false".ToLower()));

                // Missing values load as false here even though the field initializer is true.
                DoServeGuideData = Convert.ToBoolean((String)configKey.GetValue("DoServeGuideData", "false".ToLower()));
                ServeMaxDescription = Convert.ToBoolean((String)configKey.GetValue("ServeMaxDescription", "false".ToLower()));
                ServeMaxAvailDescription = Convert.ToBoolean((String)configKey.GetValue("ServeMaxAvailDescription", "false".ToLower()));
                Offset1 = Convert.ToInt32((String)configKey.GetValue("Offset1", "0"));
                Offset2 = Convert.ToInt32((String)configKey.GetValue("Offset2", "1000"));
                Offset3 = Convert.ToInt32((String)configKey.GetValue("Offset3", "2000"));
                IVSTracker = Convert.ToBoolean((String)configKey.GetValue("IVSTracker", "false".ToLower()));
                forceGNC = Convert.ToBoolean((String)configKey.GetValue("ForceGetNextCall", "false".ToLower()));
                logLimit = Convert.ToInt32((String)configKey.GetValue("MaxLogBackups", "5"));
                // These four default to true when absent, matching their initializers, while most
                // other flags default to false.
                doFileWatcher = Convert.ToBoolean((String)configKey.GetValue("doFileWatcher", "true"));
                doPoopliUpdate = Convert.ToBoolean((String)configKey.GetValue("doPoopliUpdate", "true"));
                JITFactor = Convert.ToInt32((String)configKey.GetValue("JITFactor", "1"));
                showCGtodo = Convert.ToBoolean((String)configKey.GetValue("PersonalToDo", "true"));
                showRecent = Convert.ToBoolean((String)configKey.GetValue("ShowRecentRec", "true"));
                updateFlags = Convert.ToBoolean((String)configKey.GetValue("UpdateFlags", "true"));
                doVoopliUpdate = Convert.ToBoolean((String)configKey.GetValue("doVoopliUpdate", "false".ToLower()));

                
                // ReplayTV domain
                wirnsdomain = (String)configKey.GetValue("wirnsdomain", "replaytv.net");
                production =             "production." + wirnsdomain;
                production_1 =           "production-1." + wirnsdomain;
                production_2 =           "production-2." + wirnsdomain;
                production_backup =      "production-backup." + wirnsdomain;


            }
            else
            {
                // In this branch configured stays false and no registry value is read, so callers
                // see only the field initializers.
                WiRNSMain.WiRNSLogger.Log("Loading Defaults");
            }
            // Closed on both paths. Save opens the key on its own and does not reuse this handle.
            configKey.Close();
        }
    }
}
