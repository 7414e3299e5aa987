/*
 * Decides at startup whether this instance acts as the server, and executes the messages the
 * server receives. When Send2ServerProcess finds no other instance to POLL, this process starts
 * the hidden ServerProcessApiWindow, whose existence is what IAmServerProcess reports.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using Cliver.WinApi;

namespace IxveVik
{
    public class ServerProcessApi
    {
        public static void DetectServerOrBecomeServer()
        {
            if (!ClientProcessApi.Send2ServerProcess(MessageTypes.POLL, ""))
                ServerProcessApiWindow.Started = true;
        }

        public static bool IAmServerProcess { get { return ServerProcessApiWindow.Started; } }

        internal static void ProcessCommand(string command)
        {
            // The first tab-separated field names the message type. For COMMAND, the second field
            // is passed to Program.Begin, and text after a further tab is not passed.
            string[] parts = command.Split('\t');
            MessageTypes messageTypes;
            if (!MessageTypes.TryParse(parts[0], out messageTypes))
                throw new Exception("Unrecognized action:\n" + parts[0] + "\nin the external command:\n" + command);

            switch (messageTypes)
            {
                case MessageTypes.POLL:
                    break;
                case MessageTypes.COMMAND:
                    Program.Begin(parts[1]);
                    break;
                default:
        throw new Exception("Unexpected messageType:\n" + messageTypes + "\nin the external command:\n" + command);
            }
        }

        public enum MessageTypes { POLL, COMMAND };
    }
}
