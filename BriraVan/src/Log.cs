/*
 * Wraps the Cliver log for the application's own message types. Initialize hooks unhandled
 * exceptions and starts the session log. Write maps a message type or a MessageException onto a
 * Cliver level, and GetExceptionDetails flattens an exception chain into text for dialogs.
 */
using System;
using System.Collections.Generic;
using Cliver;

namespace BriraVan
{
    public static class Log
    {
        /// <summary>
        /// Any unhandled exception in the app domain is logged as an error and then the exit
        /// callback runs. The old-logs dialog is turned off before the log starts.
        /// </summary>
        public static void Initialize(Action exit)
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((object sender, UnhandledExceptionEventArgs args) =>
            {
                Exception e = (Exception)args.ExceptionObject;
                Cliver.Log.Main.Error(e);

                exit();
            });

            Cliver.Log.DeleteOldLogsDialog = null;
            Cliver.Log.Initialize(Cliver.Log.Mode.APP, Cliver.Log.CompanyUserDataDir, true, 10, "Session");
        }

        /// <summary>
        /// INFORM and QUESTION are written as information. EXCLAIM and WARNING are written as
        /// warnings and ERROR as errors, both with a Cliver stack string. A value outside the enum
        /// throws.
        /// </summary>
        public static void Write(PlatformApi.MessageType messageType, string message)
        {
            switch (messageType)
            {
                case PlatformApi.MessageType.INFORM:
                case PlatformApi.MessageType.QUESTION:
                    Cliver.Log.Main.Inform(message);
                    break;
                case PlatformApi.MessageType.EXCLAIM:
                case PlatformApi.MessageType.WARNING:
                    Cliver.Log.Main.Write(Cliver.Log.MessageType.WARNING, message, Cliver.Log.GetStackString(1, 1, true));
                    break;
                case PlatformApi.MessageType.ERROR:
                    Cliver.Log.Main.Write(Cliver.Log.MessageType.ERROR, message, Cliver.Log.GetStackString(1, 1, true));
                    break;
                default:
                    throw new Exception("Unknown option: " + messageType);
            }
        }

        public static void Write(Exception exception)
        {
            // A MessageException is logged at the level its type maps to, and an information entry
            // carries no stack text. Any other exception is logged as an error.
            if (exception is MessageException e)
            {
                Cliver.Log.GetExceptionMessage(e, out string m, out string s);
                switch (e.MessageType)
                {
                    case PlatformApi.MessageType.INFORM:
                    case PlatformApi.MessageType.QUESTION:
                        Cliver.Log.Main.Write(Cliver.Log.MessageType.INFORM, m, null);
                        return;
                    case PlatformApi.MessageType.EXCLAIM:
                    case PlatformApi.MessageType.WARNING:
                        Cliver.Log.Main.Write(Cliver.Log.MessageType.WARNING, m, s);
                        return;
                    case PlatformApi.MessageType.ERROR:
                        Cliver.Log.Main.Write(Cliver.Log.MessageType.ERROR, m, s);
                        return;
                }
            }
            Cliver.Log.Main.Error(exception);
        }

        public static string GetExceptionDetails(Exception e)
        {
            // Only the first exception in the chain that has a stack trace gets it appended. An
            // outer exception with a trace wrapping one inner exception yields the outer message
            // and trace, a line with =>, then the inner message.
            List<string> details = new List<string>();
            bool first = false;
            while (e != null)
            {
                string s = e.Message;
                if (!first && e.StackTrace != null)
                {
                    first = true;
                    s += "\r\n" + e.StackTrace;
                }
                details.Add(s);
                e = e.InnerException;
            }
            return string.Join("\r\n=>\r\n", details);
        }
    }
}
