/*
 * Writes a plain-text log for one plugin run, placing the file next to the Revit document when
 * that file exists, and otherwise beside the source data file. The constructor builds a
 * timestamped file name and calls open, which creates the file and writes a fixed header. If the
 * document folder cannot be written, the constructor retries in the source folder. WriteLine and
 * getLogFileName act only while a writer is open, so calls after a failed open or after close do
 * nothing harmful.
 */
using System;
using System.IO;
using System.Reflection;

namespace DesiteRevitPlugin
{
    public class LogWriter
    {
        /// <summary>
        /// Null whenever no log is open; members test it before using it.
        /// </summary>
        StreamWriter _logWriter = null;
        string _logFileName;
        public LogWriter(string revitFileName, string sourceFileName, string revitVersion, string moduleName, bool openLog)
        {
            if (openLog)
            {
                DateTime dt = System.DateTime.Now;
                // Timestamp has the form yyyyMMdd_HHmm, so 9:05 ends in "_0905". Two runs in the
                // same minute produce the same name, and the later run overwrites the earlier
                // file.
                string ts = dt.Year.ToString() + dt.Month.ToString("D2") + dt.Day.ToString("D2") + "_" + dt.Hour.ToString("D2") + dt.Minute.ToString("D2");
                string docDir = null;
                // get default log dir via the revit document
                if( revitFileName != null && File.Exists(revitFileName) )
                {
                    docDir = System.IO.Path.GetDirectoryName(revitFileName);
                }

                // get default log dir via the desite data file
                string defPath = Path.GetDirectoryName(sourceFileName);
                // default log file name: "<desite-source-file-name>.log"
                string desLog = defPath + System.IO.Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(sourceFileName) + ".log";
                // reserved log file name: "<desite-source-file-name>_<ts>.log" vs. "<rvt-file-name>_<desite-source-file-name>_<ts>.log"
                string resLog = Path.GetFileNameWithoutExtension(sourceFileName) + "_" + ts + ".log";
                // docDir stays null when the Revit file name is null or the file is not on disk,
                // which sends control to the else branch.
                if (docDir != null)
                {
                    // A model "House.rvt" and source "data.xml" give "House_data_<ts>.log".
                    resLog = Path.GetFileNameWithoutExtension(revitFileName) + "_" + resLog;
                    _logFileName = docDir + System.IO.Path.DirectorySeparatorChar + resLog;
                    // try rvt folder
                    if (!open(revitVersion, moduleName))
                    {
                        string defDir;
                        // If a directory exists with the default log file's name, the log is
                        // created inside that directory.
                        if ( Directory.Exists(desLog) )
                        {
                            defDir = desLog;
                        }
                        else
                        {
                            defDir = defPath;
                        }
                        // _logFileName has to be set again here because the failed open cleared it
                        // to null.
                        _logFileName = defDir + System.IO.Path.DirectorySeparatorChar + resLog;
                        // try desite folder
                        open(revitVersion, moduleName);
                    }
                }
                else
                {
                    string defDir;
                    if (Directory.Exists(desLog))
                    {
                        defDir = desLog;
                    }
                    else
                    {
                        defDir = defPath;
                    }
                    _logFileName = defDir + System.IO.Path.DirectorySeparatorChar + resLog;
                    open(revitVersion, moduleName);
                }
            }
        }

        public void WriteLine(string line)
        {
            if (_logWriter != null)
            {
                _logWriter.WriteLine(line);
            }
        }

        public string getLogFileName() {
            // Returns "" instead of the stored name when no writer is open, so callers can test
            // for an empty string.
            if (_logWriter != null)
            {
                return _logFileName;
            }
            return "";
        }
        public bool open(string revitVersion, string moduleName)
        {
            // Closing first lets open be called again without leaving the previous writer open.
            close();

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string pluginVersion = version.ToString();
            pluginVersion = pluginVersion.Remove(pluginVersion.LastIndexOf('.'));
            System.DateTime dt = System.DateTime.Now;
            string dts = dt.Year.ToString() + "-" + dt.Month.ToString("D2") + "-" + dt.Day.ToString("D2") + " " + dt.Hour.ToString("D2") + ":" + dt.Minute.ToString("D2");
            try
            {
                // Because append is false, an existing file with the same name is truncated.
                _logWriter = new StreamWriter(_logFileName, false);
            }
            catch
            {
                _logWriter = null;
                // Cleared so that getLogFileName and the constructor's retry can tell the attempt
                // failed.
                _logFileName = null;
            }
            if (_logWriter == null)
            {
                return false;
            }
            // Each line is flushed at once, so the file holds everything written even if close is
            // never called.
            _logWriter.AutoFlush = true;
            WriteLine("velvonia Deutschland GmbH");
            WriteLine("DESITE Revit Plugin - " + moduleName);
            WriteLine("Log " + dts);
            WriteLine("--");
            WriteLine(revitVersion);
            WriteLine("Plugin Version " + pluginVersion);
            WriteLine("--");
            WriteLine("Explanation:");
            WriteLine("WARNINGs indicate that some data could not be written as intended.");
            WriteLine("ERRORs mean that something unexpected happened; this may be serious. The model may be in an inconsistent state and/or data may have been lost.");
            WriteLine("In case of Errors, check your model and revert to a previous version if necessary. Please contact velvonia if the problem persists.");
            WriteLine("--");

            return true;
        }

        public void close()
        {
            if (_logWriter != null)
            {
                _logWriter.Close();
                _logWriter.Dispose();
                // Setting the field to null turns later WriteLine calls into no-ops and lets open
                // start fresh.
                _logWriter = null;
            }
        }
    }
}
