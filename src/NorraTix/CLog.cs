/*
 * Provides several ILogWriter sinks: one that discards everything, one that writes to the console,
 * and CLog, which appends to size-limited, rolling text files. It also provides a wrapper that
 * adds a prefix to each message. The convenience Log overloads all feed the four-argument Log.
 * That method asks the static GetFormattedOutputString whether the entry passes the level filter
 * and gets back the formatted line. CLog then checks the current file's size, rolls to a new file
 * if needed, and writes under lock(this). Files are named <catalog>.<ticks>.log.txt and are sorted
 * by creation time, so the oldest can be deleted once more than maxRolls exist. Write failures go
 * to the Windows Application event log instead of being thrown.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Security.Permissions;
using BralaNor.RaldaNix.Utilities.Configuration;
namespace NorraTix
{
    /// <summary>
    /// Accepts every ILogWriter call and discards it; it also keeps no level.
    /// </summary>
    internal class NullLog : ILogWriter
    {
        public void SetLoggingLevel(LogLevel pLoggingLevel) { }
        public void Log(String msg, LogLevel msgLevel) { }
        public void Log(String msg, Exception ex) { }
        public void Log(Exception ex) { }
        public void Log(String msg, LogLevel msgLevel, Exception ex) { }
        public void Log(String msg, LogLevel msgLevel, Exception ex, bool forceLogging) { }
    }

    /// <summary>
    /// Holds the level filter and the shared formatting and event-log helpers. Subclasses only
    /// supply the four-argument Log, which every convenience overload reaches.
    /// </summary>
    public abstract class NorraTixBase : ILogWriter
    {
        /// <summary>
        /// Combines the Info and Error flags. It is the initial level here, and CLog passes it as
        /// the value for the LogFileLevel config setting.
        /// </summary>
        public static LogLevel DefaultLogLevel { get { return LogLevel.Info | LogLevel.Error; } }
        private LogLevel _level = DefaultLogLevel;
        protected NorraTixBase() : this(DefaultLogLevel) { }
        protected NorraTixBase(LogLevel pLoggingLevel) { this.SetLoggingLevel(pLoggingLevel); }
        public void SetLoggingLevel(LogLevel pLoggingLevel) { _level = pLoggingLevel; }
        public LogLevel MyLoggingLevel { get { return _level; } }

        // Log the given message to the output file if the supplied level is enabled
        public abstract void Log(String msg, LogLevel msgLevel, Exception ex, bool forceLogging);

        /// <summary>
        /// Takes only the outer message and one level of inner message, e.g. "Timeout ;
        /// InnerException:Socket closed". A null exception returns placeholder text instead of
        /// throwing, so catch blocks can call it freely.
        /// </summary>
        public static string GetExceptionText(Exception ex)
        {
            string msg = null;

            if (null != ex)
                msg = ex.Message + " ; " + (null != ex.InnerException ? "InnerException:" + ex.InnerException.Message : "");
            else
                msg = "NULL exception passed to GetExceptionText - does not make sense";

            return msg;
        }

        #region EventLogging

        /// <summary>
        /// Created lazily on first use and shared by every logger in the process, with "NorraTix"
        /// as the event source.
        /// </summary>
        static System.Diagnostics.EventLog _appLog = null;
        static System.Diagnostics.EventLog AppLog
        {
            get
            {
                if (null == _appLog)
                {
                    _appLog = new System.Diagnostics.EventLog("Application");
                    _appLog.Source = "NorraTix";
                }
                return _appLog;
            }
        }

        /// <summary>
        /// Fallback for callers without a level; entries are recorded as errors.
        /// </summary>
        protected static void EventLogAdd(string pMessage)
        {
            EventLogAdd(pMessage, LogLevel.Error);
        }

        /// <summary>
        /// A null message becomes placeholder text. Only a level exactly equal to LogLevel.Error
        /// maps to an Error entry, so a combined value such as Error|Info is written as
        /// Information.
        /// </summary>
        public static void EventLogAdd(string pMessage, LogLevel pLevel)
        {
            if (null == pMessage)
                pMessage = "NULL message passed to EventLogAdd";

            System.Diagnostics.EventLogEntryType evType = System.Diagnostics.EventLogEntryType.Information;
            if (pLevel == LogLevel.Error)
                evType = System.Diagnostics.EventLogEntryType.Error;

            // The AppDomain name is prefixed so entries from different applications sharing the
            // "NorraTix" source can be told apart.
            AppLog.WriteEntry(System.AppDomain.CurrentDomain.FriendlyName + " : " + pMessage, evType);
        }
        #endregion

        /// <summary>
        /// Returns null when the entry is filtered out, and callers treat null as nothing to write.
        /// The entry passes when forceLogging is set, when the configured level shares a bit with
        /// LogLevel.All, or when the message level shares a bit with the configured level.
        /// </summary>
        public static string GetFormattedOutputString(string msg, LogLevel msgLevel, Exception ex, bool forceLogging, LogLevel pMyLoggingLevel, string newLineChars)
        {
            String logString = null;

            // If caller chooses to log message, or the log's file level is "All", or the message was evaluated as being one that should be logged
            if (forceLogging || (0 < (pMyLoggingLevel & LogLevel.All)) || ((msgLevel & pMyLoggingLevel) > 0))
            {
                try
                {
                    // The "f" format spells out flag combinations by name, e.g. "Info, Error".
                    // Padding to 10 characters aligns short names; longer names are not truncated.
                    string levelString = Enum.Format(typeof(LogLevel), msgLevel, "f");
                    levelString = levelString.PadRight(10, ' ');
                    
                    // The timestamp has no year and uses a 12-hour clock with AM/PM. The thread id
                    // is left-padded to four characters so columns line up.
                    logString = DateTime.Now.ToString("MM/dd hh:mm:ss.ff tt") + " (tid:" + System.AppDomain.GetCurrentThreadId().ToString().PadLeft(4,' ') + ") " 
                                                    + levelString + " : " + msg;

                    if (ex != null)
                    {
                        // padLen is the length of the timestamp, thread and level prefix. The
                        // EXCEPTION and STACK lines are indented by it plus one space, so they sit
                        // just past the message column. With a null msg this line throws after
                        // logString was set, and the line is returned without exception details.
                        int padLen = logString.Length - msg.Length;
                        string blanks = "".PadRight(padLen, ' ');
                        logString += newLineChars + blanks + " " + "EXCEPTION" + " : " + GetExceptionText(ex) + newLineChars 
                                                                        + blanks + " " + "STACK" + " : " + ex.StackTrace;
                    }

                }
                catch (Exception e)
                {
                    // Formatting failures are reported to the event log. logString keeps whatever
                    // was built before the failure, which may be null.
                    EventLogAdd("FAILURE trying to format log entry write a log entry to file.  Exception: " + GetExceptionText(e));
                }
            }

            return logString;
        }

        #region Convenience Functions for Above

        /// <summary>
        /// This overload never forces output. The overloads below force it whenever an exception is
        /// supplied, so exceptions get past any level filter.
        /// </summary>
        public void Log(String msg, LogLevel msgLevel) { Log(msg, msgLevel, null, false); }
        public void Log(String msg, Exception ex) { Log(msg, LogLevel.Error, ex, null != ex); }
        public void Log(Exception ex) { Log("", LogLevel.Error, ex, null != ex); }
        public void Log(String msg, LogLevel msgLevel, Exception ex) { Log(msg, msgLevel, ex, null != ex); }

        #endregion
    }

    /// <summary>
    /// Writes filtered lines to standard output using the console's own newline for the exception
    /// and stack lines.
    /// </summary>
    internal class ConsoleLog : NorraTixBase
    {
        #region Log Methods
        public override void Log(String msg, LogLevel msgLevel, Exception ex, bool forceLogging)
        {
            String logString = GetFormattedOutputString(msg, msgLevel, ex, forceLogging, MyLoggingLevel, Console.Out.NewLine);
            if (null != logString)
            {
                Console.WriteLine(logString);
            }
        }
        #endregion
    }

    public class CLog : NorraTixBase
    {
        /// <summary>
        /// Size threshold in bytes, compared against FileInfo.Length of the active file.
        /// </summary>
        public static Int32 DefaultMaxLen { get { return 2000000; } }
        public static Int32 DefaultMaxRolls { get { return 1; } }
        /// <summary>
        /// Separates the catalog base name from the ticks in file names, which is why catalog names
        /// may not contain it.
        /// </summary>
        public static char CatalogNameSeparator { get { return '.'; } }
        public static String LogFileSpecifier { get { return ".log.txt"; } }

        /// <summary>
        /// Each access builds a new NullLog instance.
        /// </summary>
        public static ILogWriter DoNothingLog { get { return new NullLog(); } }
        /// <summary>
        /// Each access builds a new console writer set to LogLevel.All, so it prints regardless of
        /// message level.
        /// </summary>
        public static ILogWriter ConsoleLog { get { ILogWriter l = new ConsoleLog(); if (null != l) l.SetLoggingLevel(LogLevel.All); else EventLogAdd("Could not create a ConsoleLog object - serious problem indicated"); return l; } }

        public static ILogWriter MakeStandardLog(string pCatalogBaseName)
        {
            return (new CLog(pCatalogBaseName));
        }
        /// <summary>
        /// The level is applied after construction, so it replaces any level that the
        /// LogFileSettingsOverride config branch chose. The creation banner was already written
        /// under the earlier level.
        /// </summary>
        public static ILogWriter MakeStandardLog(string pCatalogBaseName, LogLevel pLevel)
        {
            ILogWriter cl = MakeStandardLog(pCatalogBaseName);
            cl.SetLoggingLevel(pLevel);
            return cl;
        }

        #region Constructors
        public CLog(String catalogName) : this(catalogName, DefaultLogLevel, DefaultMaxLen, DefaultMaxRolls) { }
        public CLog(String catalogName, LogLevel level) : this(catalogName, level, DefaultMaxLen, DefaultMaxRolls) { }
        public CLog(String catalogName, LogLevel level, Int32 maxLen) : this(catalogName, level, maxLen, DefaultMaxRolls) { }
        /// <summary>
        /// Any setup failure surfaces as an exception from this constructor.
        /// </summary>
        public CLog(String catalogName, LogLevel level, Int32 maxLen, Int32 maxRolls)
        {
            Instantiate(catalogName, level, maxLen, maxRolls);
        }

        void Instantiate(String catalogName, LogLevel level, Int32 maxLen, Int32 maxRolls)
        {
            // A null name passes this check and is handled below.
            if (null != catalogName && -1 != catalogName.IndexOf(CatalogNameSeparator))
                throw new Exception("Catalog name cannot contain periods: " + catalogName);

            // Rooted paths are used as given. Relative names are placed under
            // ConfigManagerDll.LogFileDirectory, e.g. "App" becomes "<LogFileDirectory>\App".
            if (null != catalogName && catalogName.Length > 0)
                if (true == Path.IsPathRooted(catalogName))
                    this.catalogName = catalogName;
                else
                    // Not rooted so place it in the configured log file directory
                    this.catalogName = ConfigManagerDll.LogFileDirectory + Path.DirectorySeparatorChar + catalogName;
            else
            {
                // This name contains no directory separator, so GetLogName looks for it in the
                // current directory.
                this.catalogName = "NULL_CATALOG_NAME";
                EventLogAdd("NULL CATALOG NAME for NorraTix");
            }

            // Set the default log settings
            LogLevel myLogLevel = level;
            Int32 myLogMaxLen = maxLen;
            Int32 myLogMaxRoll = maxRolls;
        
            // See if ConfigFile has log level settings
            if (ConfigManagerDll.GetAppConfigValue("LogFileSettingsOverride", true))
            {
                myLogLevel = (LogLevel)ConfigManagerDll.GetAppConfigValue("LogFileLevel", (Int32)DefaultLogLevel);
                myLogMaxLen = ConfigManagerDll.GetAppConfigValue("LogFileMaxLen", 250000);
                myLogMaxRoll = ConfigManagerDll.GetAppConfigValue("LogFileMaxRolls", 20);
            }

            SetLoggingLevel(myLogLevel);
            this.maxLen = myLogMaxLen;
            this.maxRolls = myLogMaxRoll;

            // The file-name stem without its directory, used for the directory search pattern and
            // the fallback file.
            this.shortName = ParseName(this.catalogName);

            // Holds failure text from the primary location so both attempts can be reported
            // together below.
            string deferredException = null;
            try
            {
                curLog = GetLogName(this.catalogName, shortName);
                this.file = OpenFile(curLog);
            }
            catch (Exception e)
            {
                deferredException = e.Message + (null != e.InnerException ? e.InnerException.Message : "");
                EventLogAdd(deferredException);
            }

            // Fallback: a file named by the bare short name, with no ticks or extension, in the
            // root of drive C.
            if (null == this.file)
            {
                try
                {
                    this.file = OpenFile("C" + System.IO.Path.VolumeSeparatorChar + System.IO.Path.DirectorySeparatorChar + this.shortName);
                }
                catch (Exception e2)
                {
                    deferredException = deferredException + " ... Creating in C:\\ also failed, exception is " + e2.Message + (null != e2.InnerException ? e2.InnerException.Message : "");
                } 
            }

            // Builds the writer on whichever file opened. If neither opened, this only records an
            // event-log entry.
            InitStreamWriter();

            // The constructor still throws if the primary location failed, even when the fallback
            // file opened, which is closed first.
            if (null != deferredException)
            {
                CloseCurrentLog();
                EventLogAdd(deferredException);
                throw new Exception("Could not create log file in location " + curLog + ". Exception was: " + deferredException);
            }

            // Forced so the banner is written whatever the configured level.
            Log("#################### NorraTix CREATED - CatalogName: " + this.catalogName + " maxLen: " + this.maxLen + " maxRolls: " + this.maxRolls + " logLevel: " + this.MyLoggingLevel, LogLevel.Info, null, true);
        }
        #endregion
        #region DataMembers
        internal IComparer dateComparer = new DateComparer();   // Used to sort log files by modified (created) date
        /// <summary>
        /// Full path of the file currently being written. It is set by GetLogName, replaced on each
        /// roll, and read by Roll for the size check.
        /// </summary>
        private String curLog = null;
        private int maxLen = DefaultMaxLen;
        private int maxRolls = DefaultMaxRolls;
        /// <summary>
        /// sw and file are replaced together under lock(this) in CloseCurrentLog. Writers read sw
        /// under the same lock.
        /// </summary>
        private StreamWriter sw = null;
        private FileStream file = null;
        private String catalogName;
        private String shortName;
        #endregion

        /// <summary>
        /// Parses an integer and ORs in each defined LogLevel value that shares a bit with it. A
        /// value defined as 0 never matches. A defined composite value is added whole if any of its
        /// bits are set, so it can bring in bits that were not in the input. Null yields None;
        /// non-numeric text makes int.Parse throw.
        /// </summary>
        public static LogLevel Format(string curLevel)
        {
            LogLevel level = LogLevel.None;

            if (curLevel != null)
            {
                int logLevels = int.Parse(curLevel);
        
                foreach (int levelFlag in Enum.GetValues(typeof(LogLevel)))
                {
                    if ((levelFlag & logLevels) > 0)
                        level |= (LogLevel)levelFlag;
                }
            }
            return level;
        }

        /// <summary>
        /// Chooses the file to append to. If the newest matching file is still under maxLen, it is
        /// reused; otherwise a fresh ticks-based name is returned. With maxLen 250000, a newest
        /// file of 100000 bytes is reused and one of 300000 bytes is not.
        /// </summary>
        private String GetLogName(string fullName, string shortName)
        {
            #region String Parsing and Initializing
            // Get the base directory name
            int pathEnd = fullName.LastIndexOf(Path.DirectorySeparatorChar);
            string baseName = null;

            // A name with no separator searches the current directory ".\".
            if (pathEnd > -1)
                baseName = fullName.Substring(0, pathEnd) + Path.DirectorySeparatorChar;
            else
                baseName = CatalogNameSeparator.ToString() + Path.DirectorySeparatorChar;

            DirectoryInfo di = new DirectoryInfo(baseName);
            // Instantiate catches this and tries the fallback location.
            if (false == di.Exists)
                throw new Exception("Can't create log file in non-existant directory '" + baseName + "'");

            FileSystemInfo[] fileList = GetLogFileList(di, shortName);

            // Sort it by creation date
            Array.Sort(fileList, dateComparer);

            // Create our new log file
            String newLogFileName = NewLogFileName(fullName);
            #endregion

            // See if the log we want to create exists
            int lastLogEntry = fileList.GetUpperBound(0);
            // Files are sorted oldest first, so the upper bound is the newest file.
            if (lastLogEntry > -1)      // If we have a current log file
            {
                FileInfo lastFi = new FileInfo(fileList[lastLogEntry].FullName);
                if (maxLen > lastFi.Length) // and that file has less than max length, use it
                    newLogFileName = lastFi.FullName;
            }

            return newLogFileName;
        }

        // Parse the passed-in name and create a base name based on our catalogName
        private String ParseName(string fullName)
        {
            #region Locate our Location and Base Name
            // Ensure valid name
            int pathEnd = fullName.LastIndexOf(Path.DirectorySeparatorChar);

            string newName = null;
            // Keeps the text after the last separator, e.g. "C:\logs\App" becomes "App"; a name
            // without a separator is returned unchanged.
            if (pathEnd > -1)
                newName = fullName.Substring(pathEnd + 1);     // Need to account for directory separator
            else
                newName = fullName;
            #endregion

            return newName;
        }

        /// <summary>
        /// Reports failure through its return value and the event log rather than throwing.
        /// </summary>
        private bool SafeDelete(FileSystemInfo pFile)
        {
            bool deleted = false;
            if (pFile != null)
            {
                try
                {
                    pFile.Delete();
                    deleted = true;
                }
                catch (Exception e)
                {
                  EventLogAdd("Could not delete log file " + (null == pFile.FullName ? "NULL FILE NAME" : pFile.FullName) + ". Exception = " + GetExceptionText(e));
                }
            }
            else
                EventLogAdd("SafeDelete called with null FileSystemInfo - not expected");

            return deleted;
        }

        /// <summary>
        /// Appends to an existing file or creates a new one. The file is opened write-only but
        /// shared ReadWrite, so other processes can read or write it while it is held. Errors are
        /// logged to the event log and then rethrown.
        /// </summary>
        private FileStream OpenFile(string pFilePath)
        {
            FileStream f = null;
            FileMode mode = FileMode.Append;
            if (!File.Exists(pFilePath))
                mode = FileMode.Create;

            // Open it append/read/share
            try
            {
                f = new FileStream(pFilePath, mode, FileAccess.Write, FileShare.ReadWrite);
            }
            catch (Exception e)
            {
                f = null;
                EventLogAdd("Could not open file with fileMode of " + mode.ToString() + " at path " + pFilePath + GetExceptionText(e));
                throw e;
            }

            return f;
        }

        /// <summary>
        /// If this fails, or file is null, sw stays null. Later writes in Log then throw inside its
        /// try and are reported to the event log.
        /// </summary>
        private void InitStreamWriter()
        {
            if (null != this.file)
            {
                try
                {
                    this.sw = new StreamWriter(file);
                }
                catch (Exception e)
                {
                    EventLogAdd("Failure creating the streamWriter for file " + this.file.Name + GetExceptionText(e));
                }
            }
            else
                EventLogAdd("Could not init a streamWriter b/c this.file is NULL");
        }

        /// <summary>
        /// Produces "&lt;full catalog path&gt;.&lt;ticks&gt;.log.txt". Ticks make each rolled name
        /// unique and increase over time.
        /// </summary>
        private static String NewLogFileName(string baseName)
        {
            return baseName + CatalogNameSeparator + DateTime.Now.Ticks + LogFileSpecifier;
        }

        // Assumes you've called GetLogName() recently and we're still in the same catalogName
        private void DeleteExcessLogFiles()
        {
            // With the list sorted oldest first, this deletes from the front until only maxRolls
            // files remain. E.g. 5 files with maxRolls 2 deletes the first 3, keeping the newest.
            // A failed delete still counts toward the total.
            try
            {
                FileInfo curFile = new FileInfo(this.curLog);
                DirectoryInfo di = curFile.Directory;
                FileSystemInfo[] fileList = GetLogFileList(di, this.shortName); 

                // Sort it by creation date
                Array.Sort(fileList, dateComparer);

                int numFiles = fileList.GetUpperBound(0) + 1;
                if (numFiles > maxRolls)
                {
                    int fileDiff = numFiles - maxRolls;
                    for (int i=0; true; i++)
                    {
                        SafeDelete(fileList[i]);
                        fileDiff--;
                        if (0 == fileDiff)
                            break;
                    }
                }
        }
            catch (Exception e)
            {
                Log("NorraTix caught exception deleting excess log files", e);
            }
        }

        /// <summary>
        /// Matches "&lt;shortName&gt;.*.log.txt" only, so other catalogs in the same directory are
        /// ignored. It returns null after logging if the directory cannot be listed.
        /// </summary>
        private FileSystemInfo[] GetLogFileList(DirectoryInfo pDi, string pFileName)
        {
            FileSystemInfo[] fileList = null;
            try
            {
                fileList = pDi.GetFileSystemInfos(pFileName + CatalogNameSeparator + "*" + LogFileSpecifier);
            }
            catch (Exception e)
            {
                Log("NorraTix caught exception getting file information", e);
            }
            return fileList; 
        }

        /// <summary>
        /// Serializes on typeof(CLog), which blocks every CLog instance in the process, not just
        /// this one. The size is checked again inside so that a thread arriving after another has
        /// rolled finds the small new file and only notes it. Old files are pruned after the
        /// monitor is released.
        /// </summary>
        private bool RollToNewLogFile()
        {
            bool didRoll = false;

            // Ensure mutual exclusion on all threads
            Monitor.Enter(typeof(CLog));
            try
            {
                if (File.Exists(this.curLog))
                {
                    FileInfo lastFi = new FileInfo(this.curLog);
                    if (lastFi.Length > maxLen)
                    {
                        // curLog is switched before the old writer is closed, so the next size
                        // check targets the new file.
                        this.curLog = NewLogFileName(this.catalogName);
                        CloseCurrentLog();
                        this.file = OpenFile(this.curLog);
                        InitStreamWriter();
                        didRoll = true;
                    }
                    else
                        Log("RollToNewLogFile() called but file size not exceeded - probably rolled by another thread", LogLevel.Info, null, true);
                }
                else
                { // Should never occur - just yield to other threads
                    // Yields the time slice.
                    Thread.Sleep(0);
                }
            }
            finally
            {
                // Make sure Monitor.Exit is always called
                Monitor.Exit(typeof(CLog));
            }

            if (didRoll)
                DeleteExcessLogFiles();

            return didRoll;
        }

        // Assumes this.file is valid
        private void Roll()
        {
            // Runs before every write. Rolling needs the size to be strictly greater than maxLen,
            // while GetLogName reuses only files strictly smaller. So a file of exactly 250000
            // bytes with maxLen 250000 is not rolled while open, but is not reused at the next
            // startup.
            if (File.Exists(this.curLog))
            {
                FileInfo curFile = new FileInfo(this.curLog); 
                if (curFile.Length > maxLen)
                {
                    string prevFile = null == curFile.FullName ? "NULL" : curFile.FullName;
                    if (RollToNewLogFile())
                        Log("Successfully rolled the log file - previous file was " + prevFile, LogLevel.Info);
                    else
                        Log("This thread did not successfully roll the log file - probably race-condition - previous file was " + prevFile, LogLevel.Info, null, true );
                }
            }
        }

        /// <summary>
        /// Public way to release the writer and the file handle.
        /// </summary>
        public void Close()
        {
            CloseCurrentLog();
        }

        /// <summary>
        /// Detaches the writer and stream under lock(this), so any in-progress write finishes
        /// first. It closes them outside the lock, and close errors are only reported to the event
        /// log.
        /// </summary>
        private void CloseCurrentLog()
        {
            StreamWriter prevSw = null;
            FileStream prevFile = null;

            // Set to null so all threads stop writing (losing some records?) to the soon to be closed file
            lock (this)
            {
                prevSw = this.sw;
                this.sw = null;
                prevFile = this.file;
                this.file = null;
            }

            string fileName = "NULL";
            if (null != prevFile)
                fileName = prevFile.Name;

            // Release the old log
            try
            {
                if (null != prevSw)
                    prevSw.Close();
                if (null != prevFile)
                    prevFile.Close();
            }
            catch (Exception e)
            {
                EventLogAdd("Exception closing old log file of " + fileName + " ignored.  New messages should go to new log. Exception: " + GetExceptionText(e));
            }
        }

        // Log the given message to the output file if the supplied level is enabled
        public override void Log(String msg, LogLevel msgLevel, Exception ex, bool forceLogging)
        {
            // The exception and stack lines use the platform newline to match WriteLine.
            String logString = GetFormattedOutputString(msg, msgLevel, ex, forceLogging, MyLoggingLevel, Environment.NewLine);
            if (null != logString)
            {
                try
                {
                    // Called outside lock(this), since rolling swaps the writer through
                    // CloseCurrentLog, which takes that lock itself.
                    Roll();

                    // Write to file handling access conflicts: the lock is the one CloseCurrentLog
                    // takes to swap the writer, so writes never overlap or reach a closed writer
                    lock (this)
                    {
                        TextWriter tw = TextWriter.Synchronized(sw);
                        tw.WriteLine(logString);
                        // Flushing every entry puts it on disk at once, so the FileInfo.Length
                        // read by Roll reflects what has been written.
                        tw.Flush();
                    }

                }
                catch (Exception e)
                {
                    // A failure in rolling or writing goes to the event log; the entry is lost and
                    // the caller does not see an exception.
                    EventLogAdd("FAILURE trying to write a log entry to file.  Exception: " + NorraTixBase.GetExceptionText(e));
                }
            }
        }

        /// <summary>
        /// Orders entries by CreationTime ascending, putting the oldest log first and the newest
        /// last.
        /// </summary>
        private class DateComparer : IComparer
        {
            public int Compare(Object o1, Object o2)
            {
                FileInfo fi1 = o1 as FileInfo;
                FileInfo fi2 = o2 as FileInfo;

                if (fi1.CreationTime > fi2.CreationTime)
                    return 1;
                else if (fi1.CreationTime < fi2.CreationTime)
                    return -1;
                else
                    return 0;
            }

        }

    }

    /// <summary>
    /// Lets a subclass log through protected methods. Each call reads MyLog and forwards to the
    /// matching ILogWriter overload.
    /// </summary>
    public abstract class HasILogWriter
    {
        protected abstract ILogWriter MyLog { get; }
        protected void Log(String msg, LogLevel msgLevel, Exception ex, bool forceLogging) { MyLog.Log(msg, msgLevel, ex, forceLogging); }
        protected void Log(String msg, LogLevel msgLevel, Exception ex) { MyLog.Log(msg, msgLevel, ex); }
        protected void Log(Exception ex) { MyLog.Log(ex); }
        protected void Log(String msg, Exception ex) { MyLog.Log(msg, ex); }
        protected void Log(String msg, LogLevel msgLevel) { MyLog.Log(msg, msgLevel); }
    }

    /// <summary>
    /// Adds a fixed prefix to each message, then forwards it to another writer. The level filtering
    /// stays with the wrapped writer.
    /// </summary>
    public class LogDecorator : ILogWriter
    {
        private readonly String prependText;
        private readonly ILogWriter logWriter = CLog.DoNothingLog;
        public LogDecorator(String prependText, ILogWriter logWriter)
        {
            if (prependText == null || prependText.Length == 0)
                throw new System.ArgumentException("Log prefix text null or zero length");

            // The creation note goes to the writer passed in, at Debug level, before the fields
            // are set.
            logWriter.Log("Created a LogDecorator using prependText of " + prependText, LogLevel.Debug);

            this.logWriter = logWriter;
            // A trailing space separates the prefix from the message text.
            this.prependText = prependText + " ";

        }

        private String Prepend(String msg) { return prependText + msg; }
        /// <summary>
        /// Only this overload and SetLoggingLevel are public; the rest are explicit interface
        /// members, reachable only through an ILogWriter reference.
        /// </summary>
        public void Log(String msg, LogLevel msgLevel, Exception ex, bool forceLogging) {logWriter.Log(Prepend(msg), msgLevel, ex, forceLogging);}
        void ILogWriter.Log(String msg, LogLevel msgLevel, Exception ex) { logWriter.Log(Prepend(msg), msgLevel, ex);}
        /// <summary>
        /// Gives an exception-only call a message, "&lt;prefix&gt; Exception thrown".
        /// </summary>
        void ILogWriter.Log(Exception ex) { logWriter.Log(Prepend("Exception thrown"), ex);}
        void ILogWriter.Log(String msg, Exception ex) { logWriter.Log(Prepend(msg), ex);}
        void ILogWriter.Log(String msg, LogLevel msgLevel) { logWriter.Log(Prepend(msg), msgLevel);}
        /// <summary>
        /// Changes the wrapped writer's level, which also affects anything else that shares that
        /// writer.
        /// </summary>
        public void SetLoggingLevel(LogLevel pLoggingLevel) { logWriter.SetLoggingLevel(pLoggingLevel);  }
    }

}
