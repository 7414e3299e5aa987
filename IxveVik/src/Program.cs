/*
 * Startup glue. The static constructor wires logging and the BriraVan core to this PlatformApi,
 * and Initialize decides whether this process is the server. Begin either forwards the start
 * parameters to the server process and exits, or runs them here.
 */
using System;
using System.Windows;

namespace IxveVik
{
    static class Program
    {
        internal static readonly PlatformApi PlatformApi;

        static Program()
        {
            // Logging is set up first, with Exit as its callback, before PlatformApi is created
            // and handed to the core.
            BriraVan.Log.Initialize(Exit);
            Cliver.Message.TopMost = false;
            Cliver.Win.LogMessage.DisableStumblingDialogs = false;
            PlatformApi = new PlatformApi();
            BriraVan.Program.Initialize(PlatformApi);
        }

        internal static void Initialize()
        {
            ServerProcessApi.DetectServerOrBecomeServer();
        }

        internal static void Begin(string parameters)
        {
            if (ClientProcessApi.Send2ServerProcess(ServerProcessApi.MessageTypes.COMMAND, parameters))
            {
                BriraVan.Log.Write(BriraVan.PlatformApi.MessageType.INFORM, "Passing to the other process and exiting...");
                Environment.Exit(0);
            }
            BriraVan.Program.Begin(parameters);
        }

        public static void Exit()
        {
            BriraVan.Log.Write(BriraVan.PlatformApi.MessageType.INFORM, "Exit.");
            Environment.Exit(0);
        }
    }
}
