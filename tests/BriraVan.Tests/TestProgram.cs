using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriraVan.Tests
{
    /// <summary>
    /// The platform as the tests see it: it records every dialog, answers it as a test says, and records what the
    /// core asks of the program.
    /// </summary>
    public class TestPlatform : PlatformApi
    {
        /// <summary>
        /// Each instance gets a fresh temporary folder, which it reports as TemporaryFileDirectory.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("BriraVan.Tests").FullName;

        public override string TemporaryFileDirectory => Folder;

        /// <summary>
        /// Dialogs are added from the action's thread while a test polls HasDialog, so every access
        /// locks the list.
        /// </summary>
        public readonly List<(MessageType Type, string Message)> Dialogs = new List<(MessageType, string)>();

        /// <summary>
        /// Answers every question with 0 until a test replaces it, and showMessage returns whatever
        /// this gives.
        /// </summary>
        public Func<string, int?> Answer = message => 0;

        public Action<CheckInParameters> CheckIn = p => p.Action = Action.CONTINUE;

        /// <summary>
        /// Counted with Interlocked because these calls come from the action's thread.
        /// </summary>
        public int CheckInPrompts, EditSettingsCalls, Exits;

        public readonly List<string> OpenedFiles = new List<string>();

        public bool HasDialog(MessageType type, string text)
        {
            lock (Dialogs)
                return Dialogs.Any(d => d.Type == type && d.Message.Contains(text));
        }

        protected override void showOkMessage(bool topMost, MessageType messageType, string message)
        {
            lock (Dialogs)
                Dialogs.Add((messageType, message));
        }

        protected override int? showMessage(bool topMost, MessageType messageType, string message, string[] buttons, int default_button = 0)
        {
            lock (Dialogs)
                Dialogs.Add((messageType, message));
            return Answer(message);
        }

        public override void ShowProgress(bool bring2Front, Document document, string state)
        {
        }

        public override void ShowProgress(Document document, double progress)
        {
        }

        public override bool OpenFileInEditor(string file, bool chooseEditor)
        {
            lock (OpenedFiles)
                OpenedFiles.Add(file);
            return true;
        }

        public override void GetCheckInParameters(string documentName, ref CheckInParameters checkInParameters)
        {
            CheckIn(checkInParameters);
            Interlocked.Increment(ref CheckInPrompts);
        }

        public override void EditSettings()
        {
            Interlocked.Increment(ref EditSettingsCalls);
        }

        public override string GetEncryptionKeyForComputer()
        {
            return "test";
        }

        protected override void exit()
        {
            Interlocked.Increment(ref Exits);
        }
    }

    /// <summary>
    /// Starts the core once per process as the program does, with the stand-in server, whose update folder offers
    /// version 2.0 (the tests are 1.0.0) and the user's settings pointing the update check at it.
    /// </summary>
    public static class TestProgram
    {
        public static readonly TestPlatform Platform;
        public static readonly DalvitixServer.Server Server;
        public static readonly string BaseUrl, Documents, Updates;

        static TestProgram()
        {
            string root = Directory.CreateTempSubdirectory("BriraVan.Tests.Data").FullName;
            // Set before the core starts, so user data that follows XDG_DATA_HOME stays under the
            // temporary root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root + "/userdata");
            Documents = Directory.CreateDirectory(root + "/documents").FullName;
            Updates = Directory.CreateDirectory(root + "/updates").FullName;

            // Binding to port 0 lets the system pick a free loopback port, and the listener is
            // stopped so that the server can take that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The server maps the session id sid-alice to alice and sid-bob to bob.
            Server = new DalvitixServer.Server(BaseUrl + "/", Documents, Updates, new Dictionary<string, string> { { "sid-alice", "alice" }, { "sid-bob", "bob" } });
            Server.Start();

            File.WriteAllText(Updates + "/setup.sh", "#!/bin/sh\necho launched >> \"$0.launched\"\n");
            // Written before Program.Initialize so that the startup update check finds version
            // 2.0, with a setupUrl served from the update folder.
            File.WriteAllText(Updates + "/version.json", "{\"version\": \"2.0\", \"description\": \"Test update\", \"setupUrl\": \"" + BaseUrl + "/setup.sh\"}");
            string userDataDir = Directory.CreateDirectory(Cliver.Log.CompanyUserDataDir).FullName;
            // UpdateInfoUrl in the user's general settings points the update check at that
            // version.json.
            File.WriteAllText(userDataDir + "/BriraVan.Settings.General.json", "{\"UpdateInfoUrl\": \"" + BaseUrl + "/version.json\"}");

            Platform = new TestPlatform();
            Log.Initialize(() => { });
            Program.Initialize(Platform);

            // Windows runs a downloaded setup as it is; here the script is made executable once it has arrived.
            WaitFor(() => Platform.HasDialog(PlatformApi.MessageType.INFORM, "has been downloaded"));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(SetupFile, (UnixFileMode)Convert.ToInt32("755", 8));
        }

        /// <summary>
        /// Path under the temporary directory where the downloaded setup is expected; the static
        /// constructor makes it executable.
        /// </summary>
        public static string SetupFile => Platform.TemporaryFileDirectory + "/setup/setup.sh";

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms and fails the test if the condition is still false after 30
            // seconds.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out.");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Program.Begin, waiting for the action's thread to end.
        /// </summary>
        public static void Begin(string parameters)
        {
            // Program.Begin runs the action on the thread kept in Program's private static field
            // t, and joining that thread makes this call return only after the action is done.
            Program.Begin(parameters);
            ((Thread)typeof(Program).GetField("t", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Join();
        }

        /// <summary>
        /// The program edits one document a process: this clears it, as a new process would start.
        /// </summary>
        public static void NewProcess()
        {
            typeof(EditHandler).GetProperty("Document", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// A document on the stand-in server.
        /// </summary>
        public static string AddDocument(string id, string title, string content)
        {
            // Example: AddDocument("7", "a.docx", "x") writes 7_a.docx in the documents folder and
            // returns dalvitix:
            // baseUrl=<BaseUrl>&cookies=session%3Dsid-alice&documentId=7&documentName=a.docx, so
            // the request is made as alice.
            File.WriteAllText(Documents + "/" + id + "_" + title, content);
            return "dalvitix: baseUrl=" + BaseUrl + "&cookies=" + WebUtility.UrlEncode("session=sid-alice") + "&documentId=" + id + "&documentName=" + title;
        }
    }
}
