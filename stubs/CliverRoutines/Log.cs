// Stand-in for the outside Cliver routines library: its session log (Cliver.Log), with only the members that the program calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Cliver
{
    public static class Log
    {
        public enum Mode { APP }

        public enum MessageType { INFORM, WARNING, ERROR }

        /// <summary>
        /// Asked with the log folder before its old logs are deleted; when null they are deleted without asking.
        /// </summary>
        public static Func<string, bool> DeleteOldLogsDialog = null;

        /// <summary>
        /// The program's folder.
        /// </summary>
        public static string AppDir { get; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>
        /// The user's data folder of the entry assembly's company (its name when it names none).
        /// </summary>
        public static string CompanyUserDataDir
        {
            get
            {
                Assembly a = Assembly.GetEntryAssembly();
                string company = a.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create) + Path.DirectorySeparatorChar + (string.IsNullOrWhiteSpace(company) ? a.GetName().Name : company);
            }
        }

        /// <summary>
        /// The folder of the logs, set by Initialize.
        /// </summary>
        public static string WorkDir { get; private set; }

        /// <summary>
        /// The log of this session, set by Initialize.
        /// </summary>
        public static Writer Main { get; private set; }

        /// <summary>
        /// Starts the session's log file in baseDirectory/Logs. With deleteOldLogs, logs last written more than
        /// deleteLogsOlderDays days ago are removed first.
        /// </summary>
        public static void Initialize(Mode mode, string baseDirectory, bool deleteOldLogs, int deleteLogsOlderDays, string sessionName)
        {
            WorkDir = baseDirectory + Path.DirectorySeparatorChar + "Logs";
            Directory.CreateDirectory(WorkDir);
            if (deleteOldLogs)
            {
                string[] oldLogs = Directory.GetFiles(WorkDir, "*.log").Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-deleteLogsOlderDays)).ToArray();
                if (oldLogs.Length > 0 && (DeleteOldLogsDialog == null || DeleteOldLogsDialog(WorkDir)))
                    foreach (string f in oldLogs)
                        File.Delete(f);
            }
            Main = new Writer(WorkDir + Path.DirectorySeparatorChar + sessionName + "_" + DateTime.Now.ToString("yyMMdd-HHmmss") + ".log");
        }

        /// <summary>
        /// The frames of the caller's stack, starting skipFrames frames above the caller of this method.
        /// </summary>
        public static string GetStackString(int skipFrames, int frameCount, bool withFileInfo)
        {
            StackFrame[] frames = new StackTrace(skipFrames + 1, withFileInfo).GetFrames() ?? new StackFrame[0];
            return string.Join("\r\n", frames.Take(frameCount).Select(f => "at " + f.GetMethod()?.DeclaringType + "." + f.GetMethod()?.Name + (withFileInfo && f.GetFileName() != null ? " in " + f.GetFileName() + ":" + f.GetFileLineNumber() : "")));
        }

        /// <summary>
        /// message: the messages down the inner chain; details: their stack traces.
        /// </summary>
        public static void GetExceptionMessage(Exception e, out string message, out string details)
        {
            var chain = new System.Collections.Generic.List<Exception>();
            for (; e != null; e = e.InnerException)
                chain.Add(e);
            message = string.Join("\r\n=> ", chain.Select(x => x.Message));
            details = string.Join("\r\n=>\r\n", chain.Where(x => x.StackTrace != null).Select(x => x.StackTrace));
        }

        public class Writer
        {
            internal Writer(string path)
            {
                Path = path;
            }

            public readonly string Path;

            public void Inform(string message)
            {
                Write(MessageType.INFORM, message, null);
            }

            public void Error(Exception e)
            {
                GetExceptionMessage(e, out string message, out string details);
                Write(MessageType.ERROR, message, details);
            }

            public void Write(MessageType messageType, string message, string details)
            {
                lock (this)
                    File.AppendAllText(Path, DateTime.Now.ToString("[yy-MM-dd HH:mm:ss.fff] ") + messageType + ": " + message + (string.IsNullOrEmpty(details) ? "" : "\r\n" + details) + "\r\n");
            }
        }
    }
}
