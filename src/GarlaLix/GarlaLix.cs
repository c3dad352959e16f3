/*
 * Runs as a Windows service that renames printers whose device ID holds a '(' and a number. It
 * reads that number as a session ID and builds the new name from a registry pattern, filling in
 * the session's user name and client host name. A ten-second timer calls rProcessTimer, which
 * works only within five minutes of the last logon or remote connect; it checks the license, then
 * runs mDoRenames. That pass queries Win32_Printer through WMI, renames each match, records it per
 * session in mRenamedPrinters so later queries skip it, and updates the user's default-printer
 * registry entries. Logoff or disconnect clears that session's records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Resources;
using System.Security.AccessControl;
using System.Timers;

namespace GarlaLix
{
    /// <summary>
    /// The settings fields are public and filled by LoadConfiguration, and the license fields by
    /// CheckRegistration. Both run in the constructor, before OnStart is ever called.
    /// </summary>
    public class GarlaLix : ServiceBase
    {
        /// <summary>
        /// Seconds after a logon during which timer passes do work; 300 * 60 = 18000 seconds is
        /// also the idle span after which rProcessTimer reopens that window on its own.
        /// </summary>
        private const ushort MAX_CHECK_SECONDS = 300;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Turns on verbose Application event log entries. It is set from the DebugMode registry
        /// value: "1" turns it on, any other value turns it off, and a missing value leaves it
        /// unchanged.
        /// </summary>
        public bool DEBUG_MODE = false;

        /// <summary>
        /// Text that is trimmed and appended after a space to a new name that clashes with an
        /// existing printer, used only when DeleteDuplicates is false. It falls back to " -
        /// Duplicate" (trimmed at use) when its registry value is missing.
        /// </summary>
        public string AppendToDuplicates;
        /// <summary>
        /// Pattern for new names: %printername%, %username% and %hostname% are replaced in
        /// mGetNewName, and all other text is kept as written.
        /// </summary>
        public string NamingFormat;
        /// <summary>
        /// When true, a printer already holding the target name is deleted so the rename can go
        /// through; it also becomes true when its registry value is absent.
        /// </summary>
        public bool DeleteDuplicates;
        /// <summary>
        /// When true, the WMI query matches only printers whose PortName contains "TS"; when false,
        /// the filter LIKE '%%' matches every non-null port name.
        /// </summary>
        public bool OnlyRenTS;
        /// <summary>
        /// Driver names to leave alone; each becomes one DriverName != clause in the query. Filled
        /// from a multi-string registry value.
        /// </summary>
        public ArrayList DoNotRenList = new ArrayList();

        /// <summary>
        /// Set only by CheckRegistration; rProcessTimer and custom command 201 rename nothing while
        /// it is false.
        /// </summary>
        public bool LicenseIsValid;
        public string Emailaddress;
        public string SerialNumber;
        public string UserName;

        /// <summary>
        /// Pairs of session ID, as a decimal string, and the new printer name. It is created empty
        /// in OnStart, so a restart forgets earlier renames, and its names are excluded by DeviceID
        /// in every query.
        /// </summary>
        private List<KeyValuePair<string, string>> mRenamedPrinters;
        // Timer passes and the SCM's controls and session changes reach the list on different threads.
        private readonly object mRenamedPrintersLock = new object();
        /// <summary>
        /// Time of the last logon or remote connect. It starts at construction time, so the first
        /// five minutes after start also run passes.
        /// </summary>
        private DateTime mLastLogin;
        /// <summary>
        /// Period of rTimer in milliseconds, so a tick every 10 seconds.
        /// </summary>
        private int TimerInterval = 10000;
        /// <summary>
        /// Set while a timer pass runs, so an Elapsed event raised during a long pass returns at
        /// once instead of starting a second pass.
        /// </summary>
        private bool mCurrentlyRunning = false;

        /// <summary>
        /// Drives rProcessTimer. It is created in the constructor, enabled by OnStart and
        /// OnContinue, and disabled by OnStop, OnPause and OnShutdown.
        /// </summary>
        private static System.Timers.Timer rTimer;
        /// <summary>
        /// Daily timer, its interval set to 86400000 ms (24 hours), enabled in OnStart.
        /// </summary>
        private static System.Timers.Timer cTimer;

        /// <summary>
        /// Fills ppSessionInfo with a native array of pCount session records; the caller must
        /// release the array with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern bool WTSEnumerateSessions(
            IntPtr hServer,
            Int32 Reserved,
            UInt32 Version,
            ref IntPtr ppSessionInfo,
            ref Int32 pCount);

        /// <summary>
        /// Returns in ppBuffer a native buffer with the requested value, a string for the classes
        /// used here, which must be freed with WTSFreeMemory. The info class is passed as its
        /// integer position.
        /// </summary>
        [DllImport("wtsapi32", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern bool WTSQuerySessionInformation(
            System.IntPtr hServer,
            UInt32 sessionId,
            Int32 WTSInfoClass,
            ref System.IntPtr ppBuffer,
            ref Int32 bCount);

        /// <summary>
        /// The server name is marshaled as an ANSI string; the returned handle must be closed with
        /// WTSCloseServer.
        /// </summary>
        [DllImport("wtsapi32", SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern IntPtr WTSOpenServer(
            [MarshalAs(UnmanagedType.LPStr)] String ServerName);

        [DllImport("wtsapi32", SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32", SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        // These MUST match the structs defined in wtsapi32.h
        private enum WTSConnectState
        {
            Active,
            Connected,
            ConnectQuery,
            Shadow,
            Disconnected,
            Idle,
            Listen,
            Reset,
            Down,
            Init
        }

        /// <summary>
        /// Values are positional and passed to WTSQuerySessionInformation as numbers, so the order
        /// must stay.
        /// </summary>
        private enum WTSInfoClass
        {
            InitialProgram,
            ApplicationName,
            WorkingDirectory,
            OEMId,
            SessionId,
            UserName,
            WinStationName,
            DomainName,
            ConnectState,
            ClientBuildNumber,
            ClientName,
            ClientDirectory,
            ClientProductId,
            ClientHardwareId,
            ClientAddress,
            ClientDisplay,
            ClientProtocolType
        }

        /// <summary>
        /// Sequential layout mirrors the native session record, so Marshal.SizeOf gives the array
        /// stride: 4 + 4 padding + 8 + 4 + 4 padding = 24 bytes in a 64-bit process, and 12 in a
        /// 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTSSessionInfo
        {
            // Struct to hold WTS Data in
            internal UInt32 SessionId;

            /// <summary>
            /// PtrToStructure reads the native string pointer here and copies it into a managed
            /// string.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string pWinStationName;
            internal UInt32 State;
        }

        /// <summary>
        /// Assigned only by DeletePrinter; mDoRenames uses its own local variable of the same name.
        /// </summary>
        static ManagementScope oManagementScope = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the service capabilities; CanHandleSessionChangeEvent is what makes the service
        /// control manager deliver OnSessionChange.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.ServiceName = "GarlaLix Service";

        }

        /// <summary>
        /// Runs before OnStart. It writes an event log entry, loads settings, checks the license,
        /// and creates both timers without enabling them.
        /// </summary>
        public GarlaLix()
        {
            InitializeComponent();
            this.ServiceName = "GarlaLix Service";
            // Entries go to the Application log under this source, which must be registered before
            // WriteEntry can use it; hence the check below.
            this.EventLog.Source = "GarlaLix Service";
            this.EventLog.Log = "Application";
            this.CanHandleSessionChangeEvent = true;

            mLastLogin = DateTime.Now;

            //Set Source
            if (!System.Diagnostics.EventLog.SourceExists("GarlaLix Service"))
            {
                // An event log source should not be created immediately before writing an entry to the log. 
                // Create it in the installer.
                System.Diagnostics.EventLog.CreateEventSource("GarlaLix Service", "Application");
            }
            EventLog.WriteEntry("Initializing GarlaLix Service.");

            //Load Configurations
            LoadConfiguration();

            //Check license
            CheckRegistration();

            //Start Timer
            try
            {
                // System.Timers.Timer raises Elapsed on thread-pool threads and repeats by
                // default, so rProcessTimer can run at the same time as control handlers.
                rTimer = new System.Timers.Timer(TimerInterval);
                rTimer.Elapsed += new System.Timers.ElapsedEventHandler(rProcessTimer);
                rTimer.Interval = TimerInterval;

                // The 3600000 passed to the constructor is replaced at once by the one-day
                // interval set below.
                cTimer = new System.Timers.Timer(3600000);
                cTimer.Elapsed += new System.Timers.ElapsedEventHandler(cTimer_Elapsed);
                cTimer.Interval = 86400000;
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("An error occured with the service timer.", EventLogEntryType.Error);
            }
        }

        private void cTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }


        /// <summary>
        /// Creates the renamed list fresh before enabling the timers, so every start begins with no
        /// recorded renames.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Start of the service event
            base.OnStart(args);
            if (DEBUG_MODE)
            {
                this.EventLog.WriteEntry("GarlaLix was sent the Start command");
            }

            mRenamedPrinters = new List<KeyValuePair<string,string>>();

            try
            {
                rTimer.Enabled = true;
                cTimer.Enabled = true;
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("An error occured starting the service timer.", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Only rTimer is disabled; the renamed list stays in memory until the next OnStart
        /// replaces it.
        /// </summary>
        protected override void OnStop()
        {
            // Stop of the service event
            base.OnStop();

            try
            {
                rTimer.Enabled = false;
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("An error occured stopping the service timer.", EventLogEntryType.Error);
            }

            if (DEBUG_MODE)
            {
                this.EventLog.WriteEntry("GarlaLix was sent the Stop command");
            }
        }

        /// <summary>
        /// Pausing stops timer passes only; session events still update mLastLogin and the renamed
        /// list while the service is paused.
        /// </summary>
        protected override void OnPause()
        {
            // Pause of the service event
            base.OnPause();
            if (DEBUG_MODE)
            {
                this.EventLog.WriteEntry("GarlaLix was sent the Pause command");
            }

            rTimer.Enabled = false;
        }

        /// <summary>
        /// Resumes timer passes, though whether a pass does work still depends on the time since
        /// the last logon.
        /// </summary>
        protected override void OnContinue()
        {
            // Continue of the service event
            base.OnContinue();
            if (DEBUG_MODE)
            {
                this.EventLog.WriteEntry("GarlaLix was sent the Continue command");
            }
            rTimer.Enabled = true;
        }


        protected override void OnShutdown()
        {
            // Server Shutdown of the service event
            base.OnShutdown();
            if (DEBUG_MODE)
            {
                this.EventLog.WriteEntry("GarlaLix was sent the Shutdown command");
            }
            rTimer.Enabled = false;
        }


        /// <summary>
        /// Handles service custom commands, which are sent with values 128 to 255. 200 reloads
        /// settings, 201 rechecks the license and runs a pass at once on the control thread, 202
        /// logs the renamed list, and any other value does nothing.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            //Retun of the custom message event
            base.OnCustomCommand(command);

            if (200 == command)
            {
                //Reload configuration from the registry
                LoadConfiguration();
            }

            if (201 == command)
            {
                //Run Process
                CheckRegistration();
                // Check Registration and run agent if run
                if (LicenseIsValid)
                {
                    // Unlike rProcessTimer, this call ignores both the five-minute logon window
                    // and the mCurrentlyRunning flag.
                    mDoRenames();
                }
            }
            if (202 == command)
            {
                //List renamed printers
                ListRenamedPrinters();
            }
        }


        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Ignore the power events (if the server sleeps)
            return base.OnPowerEvent(powerStatus);
        }


        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Is there a login or remote session
            base.OnSessionChange(changeDescription);

            // A logon or remote connect restarts the five-minute window in which rProcessTimer
            // runs passes.
            if ((changeDescription.Reason == SessionChangeReason.SessionLogon) || (changeDescription.Reason == SessionChangeReason.RemoteConnect))
            {
                if (DEBUG_MODE)
		        {
                    this.EventLog.WriteEntry("GarlaLix was sent the Session Change command. Session: " + changeDescription.SessionId.ToString() + " and Reason: " + changeDescription.Reason);
			    }
                mLastLogin = DateTime.Now;
            }
            // Keys in mRenamedPrinters are session IDs as decimal strings, the same form
            // SetPrinterRenamed receives, so the ToString below matches them.
            if ((changeDescription.Reason == SessionChangeReason.RemoteDisconnect) || (changeDescription.Reason == SessionChangeReason.SessionLogoff))
            {
                // capture disconectes to remove from Renamed printers list
                LogoutUser(changeDescription.SessionId.ToString());
            }
        }

        /// <summary>
        /// Returns the current name unchanged, with sessId -1, when there is no '(' or no digit.
        /// Otherwise sessId is the last run of digits anywhere in the name, and the result is
        /// NamingFormat filled in. Example: "HP 4000 (from PC1) in session 3" with format
        /// "%printername% - %username%" gives printerName "HP 4000", sessId 3, and "HP 4000 -
        /// user1" if session 3 belongs to user1.
        /// </summary>
        string mGetNewName(string CurrentName, out int sessId)
        {
            if (!CurrentName.Contains('('))
            {
                sessId = -1;
                return CurrentName;
            }
            // The text before the last '(', trimmed, becomes %printername%, even when the digits
            // found below lie elsewhere in the name.
            int startIdx = CurrentName.LastIndexOf('(');
            string printerName = CurrentName.Substring(0, startIdx);
            printerName = printerName.Trim();
            int lowIdx = -1;
            int highIdx = -1;
            // Scans from the end: highIdx is the first digit met, lowIdx moves left while digits
            // continue, and the first non-digit after a digit run stops the loop. For "(PC1)" the
            // ')' is passed over, '1' sets both indexes, and 'C' stops the scan, so sessId is 1.
            for (int xx = (CurrentName.Length - 1); xx >= 0; xx--)
            {
                char character = CurrentName[xx];
                if (('0' <= character) && (character <= '9'))
                {
                    if (-1 == highIdx)
                    {
                        highIdx = xx;
                    }
                    lowIdx = xx;
                }
                else if ((-1 != lowIdx) && (-1 != highIdx))
                {
                    break;
                }
            }
            if (-1 == lowIdx)
            {
                sessId = -1;
                return CurrentName;
            }
            int chrCount = (highIdx - lowIdx) + 1;
            string sessIdStr = CurrentName.Substring(lowIdx, chrCount);
            // A digit run too long for Int32 throws OverflowException, which ends the whole pass
            // in mDoRenames' catch.
            sessId = Convert.ToInt32(sessIdStr);
            //We have the SessionID, now need to build new printer name
            string newPrinterName = NamingFormat;
            if (newPrinterName.Contains("%printername%"))
            {
                newPrinterName = newPrinterName.Replace("%printername%", printerName);
            }
            if (newPrinterName.Contains("%username%"))
            {
                // Each placeholder calls GetSessionInfo separately, which enumerates the sessions
                // again; a session that can't be found puts "Unknown" into the name.
                newPrinterName = newPrinterName.Replace("%username%", GetSessionInfo(sessId, Requests.Username));
            }
            if (newPrinterName.Contains("%hostname%"))
            {
                newPrinterName = newPrinterName.Replace("%hostname%", GetSessionInfo(sessId, Requests.Hostname));
            }
            return newPrinterName;
        }

        /// <summary>
        /// Prepares a value for a single-quoted WQL literal by doubling backslashes and escaping
        /// quotes. Backslashes go first so the ones added before quotes aren't doubled again.
        /// Example: a'b\c becomes a\'b\\c.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// One rename pass over all matching printers. Any exception ends the pass in the catch and
        /// leaves the remaining printers for a later pass.
        /// </summary>
        private void mDoRenames()
        {
            try
            {
                string PortType = "";

                if (OnlyRenTS == true)
                {
                    PortType = "TS";
                }

                // Builds one DeviceID != clause per recorded rename under the lock, so printers
                // already renamed drop out of the query. Example with P1 and P2: the prefix opens
                // the first quote, each element closes its own, and the join gives " AND DeviceID
                // != 'P1' AND DeviceID != 'P2'". When the list is empty it stays null, which
                // concatenates as nothing.
                String DeviceExcludes = null;
                lock (mRenamedPrintersLock)
                {
                    if (this.mRenamedPrinters.Count > 0)
                    {
                        String[] DevIds = new String[this.mRenamedPrinters.Count];
                        int DevIdIdx = 0;
                        DeviceExcludes = " AND DeviceID != '";
                        foreach (KeyValuePair<string, string> pair in this.mRenamedPrinters)
                        {
                            DevIds.SetValue(EscapeWql(pair.Value) + "'", DevIdIdx);
                            DevIdIdx++;
                        }
                        DeviceExcludes += String.Join(" AND DeviceID != '", DevIds);
                    }
                }

                // Builds the same kind of clause from DoNotRenList, with one DriverName != clause
                // per excluded driver.
                String DriverExcludes = null;
                if (DoNotRenList.Count > 0)
                {
                    String[] DriverNames = new String[DoNotRenList.Count];
                    int DriverNameIdx = 0;
                    DriverExcludes = " AND DriverName != '";
                    foreach (string DnRename in DoNotRenList)
                    {
                        DriverNames.SetValue(EscapeWql(DnRename) + "'", DriverNameIdx);
                        DriverNameIdx++;
                    }
                    DriverExcludes += String.Join(" AND DriverName != '", DriverNames);
                }

                ConnectionOptions oConnection = new ConnectionOptions();
                ManagementScope oManagementScope = new ManagementScope(@"\\localhost", oConnection);
                // With PortType empty the filter becomes LIKE '%%', which matches any non-null
                // PortName.
                string queryString = "SELECT DeviceID, Name, DriverName, PortName FROM Win32_Printer WHERE PortName LIKE '%" + PortType + "%'" + DriverExcludes + DeviceExcludes;
                ObjectQuery oObjectQuery = new ObjectQuery(queryString);

                ManagementObjectSearcher oObjectSearcher = new ManagementObjectSearcher(oManagementScope, oObjectQuery);
                ManagementObjectCollection oObjectCollection = oObjectSearcher.Get();

                foreach (ManagementObject oItem in oObjectCollection)
                {
                    string PrinterInfoCurrentName = oItem["DeviceID"].ToString();
                    if (DEBUG_MODE)
                    {
                        EventLog.WriteEntry("Have Current Name: " + PrinterInfoCurrentName);
                    }
                    int SessID;
                    String PrinterInfoNewName = mGetNewName(PrinterInfoCurrentName, out SessID);
                    if (DEBUG_MODE)
                    {
                        EventLog.WriteEntry("Have New Name: " + PrinterInfoNewName);
                    }
                    if (DEBUG_MODE)
                    {
                        EventLog.WriteEntry("Info from printer: " + PrinterInfoCurrentName + "\r\nNewName: " + PrinterInfoNewName + "\r\nSessId: " + SessID.ToString());
                    }
                    // Equal names mean either no session number was found or the pattern produced
                    // the same name; in both cases the printer is left as it is.
                    if (PrinterInfoCurrentName != PrinterInfoNewName)
                    {
                        string PrinterUserName = GetSessionInfo(SessID, Requests.Username);
                        // Can be null when the user name can't be translated, for example
                        // "Unknown"; DefaultPrinterReg then receives a null SID.
                        String UserSID = GetSIDFromUserName(PrinterUserName);
                        if (DEBUG_MODE)
                        {
                            EventLog.WriteEntry("Users's " + PrinterUserName + " secID for printer: " +
                                PrinterInfoCurrentName + " is: " + UserSID + "\r\nPrinter will be renamed to: "
                                + PrinterInfoNewName);
                        }
                        Object[] _PrinterInfoNewName = { PrinterInfoNewName };
                        ManagementClass printerClass = new ManagementClass("Win32_Printer");
                        // The parameter object comes from the class definition and is filled with
                        // the new name; the method itself runs on this printer's instance.
                        ManagementBaseObject oParams = printerClass.GetMethodParameters("RenamePrinter");
                        oParams["NewPrinterName"] = PrinterInfoNewName;
                        ManagementBaseObject oReturn = oItem.InvokeMethod("RenamePrinter", oParams, null);
                        // Any nonzero returnValue is handled as a name clash. The retry calls
                        // below use the object-array overload, their result isn't inspected, and
                        // the pair is recorded either way.
                        if (oReturn["returnValue"].ToString() != "0")
                        {
                            // name already exists, delete the existing printer and do rename on _PrinterInfoNewName
                            if (DeleteDuplicates == true)
                            {
                                if (DEBUG_MODE)
                                {
                                    EventLog.WriteEntry("Name already exists, Deleting old printer: " + PrinterInfoNewName, EventLogEntryType.Warning);
                                }
                                // When no printer with that name is found to delete, nothing is
                                // renamed or recorded, so the next pass tries again.
                                if (DeletePrinter(PrinterInfoNewName))
                                {
                                    oItem.InvokeMethod("RenamePrinter", _PrinterInfoNewName);
                                    SetPrinterRenamed(SessID.ToString(), PrinterInfoNewName);
                                    DefaultPrinterReg(UserSID, PrinterInfoNewName);
                                }
                            }
                            // name already exists, append config text and do rename on _newConflictName
                            else
                            {
                                // Example: new name "HP - user1" with AppendToDuplicates "-
                                // Duplicate" gives "HP - user1 - Duplicate". If AppendToDuplicates
                                // is null, Trim throws and the pass ends.
                                string newConflictName = PrinterInfoNewName + " " + AppendToDuplicates.Trim();
                                Object[] _newConflictName = { newConflictName };
                                if (DEBUG_MODE)
                                {
                                    EventLog.WriteEntry("Name already exists, by rule of Append to Duplicates, renaming printer: " +
                                    PrinterInfoCurrentName + " to: " + newConflictName, EventLogEntryType.Warning);
                                }
                                oItem.InvokeMethod("RenamePrinter", _newConflictName);
                                SetPrinterRenamed(SessID.ToString(), newConflictName);
                                DefaultPrinterReg(UserSID, newConflictName);
                            }
                        }
                        else
                        {
                            // Recording the new name keeps it out of later queries by DeviceID
                            // until the session logs off or the service restarts.
                            SetPrinterRenamed(SessID.ToString(), PrinterInfoNewName);
                            DefaultPrinterReg(UserSID, PrinterInfoNewName);
                        }
                    }
                }
            }
            catch (Exception)
            {
                EventLog.WriteEntry("An error has occured while renaming, please verify your configuration.", EventLogEntryType.Error);
            }
   
        }

        /// <summary>
        /// Deletes the first local printer whose Name equals sPrinterName and returns true, or
        /// returns false when none matches. The connected scope is stored in the static
        /// oManagementScope field.
        /// </summary>
        public static bool DeletePrinter(string sPrinterName)
        {
            oManagementScope = new ManagementScope(ManagementPath.DefaultPath); // For the local Computer
            oManagementScope.Connect();
            SelectQuery oSelectQuery = new SelectQuery();
            oSelectQuery.QueryString = "SELECT * FROM Win32_Printer WHERE Name = '" + EscapeWql(sPrinterName) + "'";

            ManagementObjectSearcher oObjectSearcher = new ManagementObjectSearcher(oManagementScope, oSelectQuery);
            ManagementObjectCollection oObjectCollection = oObjectSearcher.Get();

            if (oObjectCollection.Count != 0)
            {
                foreach (ManagementObject oItem in oObjectCollection)
                {
                    oItem.Delete();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs a pass only while fewer than MAX_CHECK_SECONDS have passed since mLastLogin.
        /// Example: a logon at 10:00 gives passes every 10 s until 10:05. After that, ticks return
        /// early until more than 18000 s (five hours) have gone by; then mLastLogin is reset and
        /// another five-minute window opens.
        /// </summary>
        private void rProcessTimer(object tobj, ElapsedEventArgs e)
        {
            try
            {
                if (mCurrentlyRunning)
                {
                    return;
                }
                // If the clock moves back so the difference is negative, the uint cast, in the
                // default unchecked context, wraps it to a very large value, which lands in the
                // reset branch.
                uint numberofsecondssincelastlogin = (uint)((DateTime.Now.Ticks - mLastLogin.Ticks) / TimeSpan.TicksPerSecond);
                if (numberofsecondssincelastlogin > MAX_CHECK_SECONDS)
                {
                    if (numberofsecondssincelastlogin > (MAX_CHECK_SECONDS * 60))
                    {
                        mLastLogin = DateTime.Now;
                    }
                    return;
                }
                // The flag is cleared on both paths below. The catch also resets mLastLogin, which
                // opens a fresh five-minute window after a failure.
                mCurrentlyRunning = true;
                CheckRegistration();
                if (LicenseIsValid)
                {
                    mDoRenames();
                }
                mCurrentlyRunning = false;
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("Process Timer failed.", EventLogEntryType.Error);
                mCurrentlyRunning = false;
                mLastLogin = DateTime.Now;
            }
        }

        /// <summary>
        /// Reads each setting in its own try block, so one bad value logs an error without stopping
        /// the rest. When the key is missing, OpenSubKey returns null and every block logs its
        /// error. Settings whose value is absent keep their current field values, except
        /// DeleteDuplicates, which becomes true.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Garvinix Technologies\GarlaLix");
                
                if (key.GetValue("NamingFormat") != null)
                {
                    NamingFormat = key.GetValue("NamingFormat").ToString().Trim();
                }
                key.Close();
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("An error has occured reading the NamingFormat configuration from the registry.", EventLogEntryType.Error);
            }

            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Garvinix Technologies\GarlaLix");

                if (key.GetValue("OnlyRenTS") != null)
                {
                    if (key.GetValue("OnlyRenTS").ToString() == "1")
                    {
                        OnlyRenTS = true;
                    }
                    else
                    {
                        OnlyRenTS = false;
                    }
                }
                key.Close();
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("An error has occured reading the OnlyRenTS configuration from the registry.", EventLogEntryType.Error);
            }

            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Garvinix Technologies\GarlaLix");

                if (key.GetValue("DoNotRenList") != null)
                {
                    // The cast requires a multi-string value. Any other value kind throws
                    // InvalidCastException, and because Clear comes after the cast, the list keeps
                    // its previous contents.
                    string[] psnames = (string[])key.GetValue("DoNotRenList");
                    this.DoNotRenList.Clear();
                    foreach (string psname in psnames)
                    {
                        this.DoNotRenList.Add(psname);
                    }
                }
                key.Close();
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("An error has occured reading the DoNotRename configuration from the registry.", EventLogEntryType.Error);
            }

            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Garvinix Technologies\GarlaLix");
                // AppendToDuplicates is read only when DeleteDuplicates is present and not "1".
                if (key.GetValue("DeleteDuplicates") != null)
                {
                    if (key.GetValue("DeleteDuplicates").ToString() == "1")
                    {
                        DeleteDuplicates = true;
                    }
                    else
                    {
                        DeleteDuplicates = false;
                        if (key.GetValue("AppendToDuplicates") != null)
                        {
                            AppendToDuplicates = key.GetValue("AppendToDuplicates").ToString().Trim();
                        }
                        else
                        {
                            AppendToDuplicates = " - Duplicate";
                        }
                    }
                }
                else
                {
                    DeleteDuplicates = true;
                }

                key.Close();
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("An error has occured reading the Delete or Append to Duplicate configuration from the registry.", EventLogEntryType.Error);
            }

            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Garvinix Technologies\GarlaLix");

                if (key.GetValue("DebugMode") != null)
                {
                    if (key.GetValue("DebugMode").ToString() == "1")
                    {
                        DEBUG_MODE = true;
                    }
                    else
                    {
                        DEBUG_MODE = false;
                    }
                }
                key.Close();
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("An error has occured reading Debug Mode configuration from the registry.", EventLogEntryType.Error);
            }
            
            // DEBUG_MODE was just set by the block above, so turning debug mode on takes effect
            // for this very reload's log entry.
            if (DEBUG_MODE)
            {
                string DontRename = "";
                foreach (string DNName in DoNotRenList)
                {
                    DontRename = DontRename + " " + DNName;
                }
                this.EventLog.WriteEntry("Loaded Config Data:\r\n" +
                    "AppendToDuplicates: " + AppendToDuplicates + "\r\n" +
                    "NamingFormat: " + NamingFormat + "\r\n" +   
                    "DeleteDuplicates: " + DeleteDuplicates.ToString() + "\r\n" +
                    "DoNotRenList: " + DontRename + "\r\n");
            }
        }

        /// <summary>
        /// Translates an account name into its SID string. It returns null and logs an error when
        /// the name can't be resolved, such as the "Unknown" that GetSessionInfo may return.
        /// </summary>
        public string GetSIDFromUserName(String username)
        {
            try
            {
                System.Security.Principal.NTAccount account = new System.Security.Principal.NTAccount(username);
                System.Security.Principal.SecurityIdentifier sid =
                    (System.Security.Principal.SecurityIdentifier)
                        account.Translate(typeof(System.Security.Principal.SecurityIdentifier));
                return sid.ToString();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Failed to get SID from User: " + username + "\r\n" + ex.ToString(), EventLogEntryType.Error);
                return null;
            }
        }

        /// <summary>
        /// Selects which session value GetSessionInfo queries: the user name or the client name.
        /// </summary>
        public enum Requests
        {
            Username,
            Hostname
        }

        /// <summary>
        /// Works in the HKEY_USERS hive of the given SID, which exists there only while that user's
        /// profile is loaded. If the user's Device value names NewName, that whole Device string is
        /// copied into the Device value of every subkey under SessionDefaultDevices. A failed read
        /// leaves device empty, and the write part then finds no match unless NewName is empty.
        /// </summary>
        public void DefaultPrinterReg(string sid, string NewName)
        {
            string device = "";

            try
            {
                //Get Systems Defult Printer
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows NT\CurrentVersion\Windows");

                if (key != null)
                {
                    device = key.GetValue("Device").ToString();
                    key.Close();
                }
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("Failed to read default printer from the registry.", EventLogEntryType.Error);
            }

            try
            {
                // Only the first comma-separated field, the printer name, is compared; what gets
                // written is the full string with all its fields.
                string[] deviceFields = device.Split(new char[] { ',' });
                if (deviceFields[0] == NewName)
                {
                    if (DEBUG_MODE)
                    {
                        this.EventLog.WriteEntry("Default Printer match found: " + deviceFields[0] + " == " + NewName + 
                        " going to set the new printer name as the default: " + NewName);
                    }
                    //Open registry Sessiondefaultdevices and change to the system printer name(existing)
                    Microsoft.Win32.RegistryKey SessionDefaultDevices = Microsoft.Win32.Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows NT\CurrentVersion\Windows\SessionDefaultDevices");
                    if (SessionDefaultDevices != null)
                    {
                        //store subkey names
                        string[] subkeys = SessionDefaultDevices.GetSubKeyNames();
                        if (subkeys.Count() >= 1)
                        {
                            foreach (string name in subkeys)
                            {
                                // Opened writable. A missing subkey returns null, SetValue then
                                // throws into the catch, and the remaining subkeys are skipped.
                                Microsoft.Win32.RegistryKey printerkey = Microsoft.Win32.Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows NT\CurrentVersion\Windows\SessionDefaultDevices\" + name, true);
                                if (device != "")
                                {
                                    printerkey.SetValue("Device", device, Microsoft.Win32.RegistryValueKind.String);
                                }
                                printerkey.Close();
                            }
                        }
                        SessionDefaultDevices.Close();
                    }
                }
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("Failed to write the default printer in the registry.", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Enumerates local sessions, finds the one matching session_id, and queries its user name
        /// or client name. Returns "Unknown" when enumeration fails, no session matches, the query
        /// fails, or an exception occurs. The native buffers and the server handle are released
        /// before each return.
        /// </summary>
        public string GetSessionInfo(int session_id, Requests request_type)
        {
            Int32 bytes = 0;
            IntPtr wstring = IntPtr.Zero;
            IntPtr ptrStart = IntPtr.Zero;

            Int32 sessionCount = 0;
            Int64 dataOffset = 0;

            IntPtr hServer = IntPtr.Zero;
            IntPtr si = IntPtr.Zero;

            WTSSessionInfo wsi;

            try
            {
                hServer = WTSOpenServer("localhost");
                if (WTSEnumerateSessions(hServer, 0, 1, ref si, ref sessionCount))
                {
                    ptrStart = si;
                    // Steps through the native array by the struct size, one record per iteration.
                    // si moves on before the match test, so the loop can continue past a
                    // non-matching session.
                    for (Int32 offset = 0; offset < sessionCount; offset++)
                    {
                        wsi = (WTSSessionInfo)Marshal.PtrToStructure(si, typeof(WTSSessionInfo));
                        dataOffset = si.ToInt64() + Marshal.SizeOf(wsi);
                        si = new IntPtr(dataOffset);

                        // SessionId is unsigned and session_id signed, so both are compared as
                        // long; a session_id of -1 never matches.
                        if (wsi.SessionId == session_id)
                        {
                            if (request_type == Requests.Username)
                            {
                                if (DEBUG_MODE)
                                {
                                    this.EventLog.WriteEntry("Attempting to get the Username from session id: " + session_id);
                                }
                                // wstring is freed right after it is copied into a managed string.
                                // ptrStart, not si, is freed because si has already moved along
                                // the array.
                                if (WTSQuerySessionInformation(hServer, wsi.SessionId, (Int32)WTSInfoClass.UserName, ref wstring, ref bytes))
                                {
                                    string info = Marshal.PtrToStringAuto(wstring);
                                    WTSFreeMemory(wstring);
                                    WTSFreeMemory(ptrStart);
                                    WTSCloseServer(hServer);
                                    return info;
                                }
                            }
                            if (request_type == Requests.Hostname)
                            {
                                if (DEBUG_MODE)
                                {
                                    this.EventLog.WriteEntry("Attempting to get the Hostname from session id: " + session_id);
                                }
                                if (WTSQuerySessionInformation(hServer, wsi.SessionId, (Int32)WTSInfoClass.ClientName, ref wstring, ref bytes))
                                {
                                    string info = Marshal.PtrToStringAuto(wstring);
                                    WTSFreeMemory(wstring);
                                    WTSFreeMemory(ptrStart);
                                    WTSCloseServer(hServer);
                                    return info;
                                }
                            }
                        }
                    }
                    WTSFreeMemory(ptrStart);
                    WTSCloseServer(hServer);
                    return "Unknown";
                }
                WTSCloseServer(hServer);
                return "Unknown";
            }
            catch (Exception)
            {
                WTSFreeMemory(ptrStart);
                WTSCloseServer(hServer);
                this.EventLog.WriteEntry("Request type: " + request_type + " failed for session id: " + session_id, EventLogEntryType.Error);
                return "Unknown";
            }
        }

        /// <summary>
        /// Maps the OS major and minor version to a number: 5.0 gives 2000, any other 5.x gives
        /// 2003, any 6.x gives 2008 (so 6.1 also gives 2008), and everything else gives 0.
        /// </summary>
        private static int GetOSVersion()
        {
            int Version = 0;
            
            OperatingSystem os = Environment.OSVersion;

           switch(os.Version.Major)
           { 
               case 5:  
                   if(os.Version.Minor == 0)
                   {   
                       Version = 2000;
                   }
                   else
                   {
                       Version = 2003;
                   }
                   break;
               case 6:
                    Version = 2008;
                    break;
            }
            return Version;
        }

        /// <summary>
        /// Creates the HKLM key when it is missing, reads UserName, Emailaddress and SerialNumber,
        /// hands them and the host name to reg through SetUserValue, and checks SerialNumber with
        /// ValidateKey. Expired, invalid or unknown status sets LicenseIsValid false, logs an
        /// error, and stops the service; valid status sets it true. Any other result, or an
        /// exception, leaves LicenseIsValid unchanged.
        /// </summary>
        private void CheckRegistration()
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Garvinix Technologies\GarlaLix");
                if (key == null)
                {
                    key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Garvinix Technologies\GarlaLix");
                }
                if (key.GetValue("UserName") != null)
                {
                    this.UserName = (string)key.GetValue("UserName");
                }
                if (key.GetValue("Emailaddress") != null)
                {
                    this.Emailaddress = (string)key.GetValue("Emailaddress");
                }
                if (key.GetValue("SerialNumber") != null)
                {
                    this.SerialNumber = (string)key.GetValue("SerialNumber");
                }
                key.Close();
                SyteRix.SyteRix reg = new SyteRix.SyteRix();
                reg.SetUserValue("name", this.UserName);
                reg.SetUserValue("email", this.Emailaddress);
                reg.SetUserValue("appname", "GarlaLix v2");
                reg.SetUserValue("hostname", reg.GetHostname());
                SyteRix.Reg_Enum regenum = reg.ValidateKey(this.SerialNumber);
                if (SyteRix.Reg_Enum.KEY_EXPIRED == regenum)
                {
                    this.LicenseIsValid = false;
                    this.EventLog.WriteEntry("Your License has expired, please visit http://www.printer-tools.example to purchase a license.", EventLogEntryType.Error);
                    this.Stop();
                }
                if (SyteRix.Reg_Enum.KEY_INVALID == regenum)
                {
                    this.LicenseIsValid = false;
                    this.EventLog.WriteEntry("Your License is invalid, please visit http://www.printer-tools.example to purchase a license.", EventLogEntryType.Error);
                    this.Stop();
                }
                if (SyteRix.Reg_Enum.KEY_STATUS_UNKNOWN == regenum)
                {
                    this.LicenseIsValid = false;
                    this.EventLog.WriteEntry("An unknown license error has occured, please visit http://www.printer-tools.example to purchase a license.", EventLogEntryType.Error);
                    this.Stop();
                }
                if (SyteRix.Reg_Enum.KEY_VALID == regenum)
                {
                    this.LicenseIsValid = true;
                }
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("Failed to read the registration information from the registry.", EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Adds the pair only once. KeyValuePair compares both key and value, so the same name
        /// recorded in two sessions gives two entries.
        /// </summary>
        private void SetPrinterRenamed(string sessId,string PrinterName)
        {
            try
            {
                KeyValuePair<String, String> make_pair = new KeyValuePair<String, String>(sessId, PrinterName);
                lock (mRenamedPrintersLock)
                {
                    if (!mRenamedPrinters.Contains(make_pair))
                    {
                        mRenamedPrinters.Add(make_pair);
                    }
                }
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("Failed to SetPrinterRenamed.", EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// True when exactly this session and name pair is recorded.
        /// </summary>
        private bool GetPrinterRenamed(string sessId, string PrinterName)
        {
            KeyValuePair<String, String> make_pair = new KeyValuePair<String, String>(sessId, PrinterName);
            return mRenamedPrinters.Contains(make_pair);
        }
        /// <summary>
        /// Walks backward so RemoveAt never shifts entries still to be visited. Every entry of the
        /// session is removed, which lets those printers match later queries again.
        /// </summary>
        private void LogoutUser(string sessId)
        {
            // remove the session's entries from the renamed printers list
            try
            {
                lock (mRenamedPrintersLock)
                {
                    for (int xx = (mRenamedPrinters.Count - 1); xx >= 0; xx--)
                    {
                        if (mRenamedPrinters[xx].Key == sessId)
                        {
                            mRenamedPrinters.RemoveAt(xx);
                        }
                    }
                }
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("Failed to remove printer from RenamedPrinters list after user logout.", EventLogEntryType.Error);
            }
        }
        /// <summary>
        /// Logs each recorded pair as "session - name" on its own line. When the list is empty,
        /// RenList stays null and the entry holds only the heading.
        /// </summary>
        private void ListRenamedPrinters()
        {
            try
            {
                string RenList = null;
                lock (mRenamedPrintersLock)
                {
                    foreach (KeyValuePair<String, String> pair in mRenamedPrinters)
                    {
                        RenList = RenList + pair.Key + " - " + pair.Value + "\r\n";
                    }
                }
                EventLog.WriteEntry("Current printers list in the RenamedPrinterList:\r\n" + RenList, EventLogEntryType.Information);
            }
            catch (Exception)
            {
                this.EventLog.WriteEntry("Failed to list RenamedPrinters.", EventLogEntryType.Error);
            }
        }
    }
}
