using System.IO;
using System.Threading;
using Xunit;
using static BriraVan.PlatformApi;
using static BriraVan.Tests.TestProgram;

namespace BriraVan.Tests
{
    public class JobTests
    {
        readonly TestPlatform p = Platform;

        [Fact]
        public void EditDocumentThenCancelCheckOutAndExit()
        {
            NewProcess();
            string begin = AddDocument("1", "report.txt", "remote text");
            string local = p.TemporaryFileDirectory + "/1_report.txt";
            File.WriteAllText(local, "leftover");
            p.Answer = m => m.Contains("There is a local copy") ? 1 : 0;

            Begin(begin);

            Assert.True(p.HasDialog(MessageType.QUESTION, "There is a local copy of report.txt in the temporary folder which is newer"));
            Assert.Contains(local, p.OpenedFiles);
            Assert.Equal("remote text", File.ReadAllText(local));
            Assert.Equal("alice", Server.GetState("1").CheckedOutTo);

            int exits = p.Exits;
            p.CheckIn = x => x.Action = Action.CANCEL_EXIT;
            File.WriteAllText(local, "changed");
            WaitFor(() => p.Exits > exits);

            Assert.Null(Server.GetState("1").CheckedOutTo);
            Assert.Equal("remote text", File.ReadAllText(Documents + "/1_report.txt"));
            Assert.False(File.Exists(local));
            Assert.True(p.HasDialog(MessageType.INFORM, "Document report.txt has been successfully checked-in."));
        }

        [Fact]
        public void CheckInOnSave()
        {
            NewProcess();
            Begin(AddDocument("2", "plan.txt", "v1"));
            string local = p.TemporaryFileDirectory + "/2_plan.txt";
            DalvitixServer.Server.DocumentState state = Server.GetState("2");

            int prompts = p.CheckInPrompts;
            p.CheckIn = x => x.Action = Action.CONTINUE;
            File.WriteAllText(local, "v2");
            WaitFor(() => p.CheckInPrompts > prompts);
            Thread.Sleep(1000);
            Assert.Equal("v1", File.ReadAllText(Documents + "/2_plan.txt"));
            Assert.Null(state.LastComment);

            p.CheckIn = x => { x.Action = Action.CHECKIN; x.Comment = "second"; x.IsDraft = true; };
            File.WriteAllText(local, "v3");
            WaitFor(() => state.LastComment == "second" && state.CheckedOutTo == "alice");
            Assert.Equal("v3", File.ReadAllText(Documents + "/2_plan.txt"));
            Assert.True(state.LastIsDraft);

            int exits = p.Exits;
            p.CheckIn = x => { x.Action = Action.CHECKIN_EXIT; x.Comment = "final"; x.IsDraft = false; };
            File.WriteAllText(local, "v4");
            WaitFor(() => p.Exits > exits);
            Assert.Equal("v4", File.ReadAllText(Documents + "/2_plan.txt"));
            Assert.Equal("final", state.LastComment);
            Assert.False(state.LastIsDraft);
            Assert.Null(state.CheckedOutTo);
            Assert.False(File.Exists(local));

            NewProcess();
            Begin(AddDocument("6", "notes", "n1"));
            exits = p.Exits;
            p.CheckIn = x => x.Action = Action.CHECKIN_EXIT;
            File.WriteAllText(p.TemporaryFileDirectory + "/6_notes", "n2");
            WaitFor(() => p.Exits > exits);
            Assert.Equal("n2", File.ReadAllText(Documents + "/6_notes"));
        }

        [Fact]
        public void ErrorsAndRefusals()
        {
            int exits = p.Exits;
            Begin("dalvitix: cookies=session%3Dsid-alice&documentId=1");
            Assert.True(p.HasDialog(MessageType.ERROR, "No parameter 'baseUrl' was found in the command line"));
            Assert.Equal(exits + 1, p.Exits);

            NewProcess();
            string begin = AddDocument("3", "held.txt", "x");
            Server.GetState("3").CheckedOutTo = "bob";
            Begin(begin);
            Assert.True(p.HasDialog(MessageType.EXCLAIM, "Document is checked-out by another user."));
            WaitFor(() => p.Exits == exits + 2);
            Assert.Equal("bob", Server.GetState("3").CheckedOutTo);

            NewProcess();
            Begin(begin.Replace("sid-alice", "unknown"));
            Assert.True(p.HasDialog(MessageType.ERROR, "Unable to get authorized."));
            WaitFor(() => p.Exits == exits + 3);

            NewProcess();
            Begin(begin.Replace(BaseUrl, "http://127.0.0.1:1"));
            Assert.True(p.HasDialog(MessageType.ERROR, "Network error:"));
            WaitFor(() => p.Exits == exits + 4);

            NewProcess();
            Begin(AddDocument("4", "first.txt", "x"));
            Begin(AddDocument("5", "second.txt", "y"));
            Assert.True(p.HasDialog(MessageType.EXCLAIM, "There is another document currently open."));
            Assert.Null(Server.GetState("5").CheckedOutTo);
            EditHandler.BeginExit(true).Join();
            Assert.Null(Server.GetState("4").CheckedOutTo);
        }

        [Fact]
        public void OpenSettings()
        {
            int calls = p.EditSettingsCalls;
            Begin("opensettings");
            Begin("");
            Assert.Equal(calls + 2, p.EditSettingsCalls);
        }

        [Fact]
        public void Postinstall()
        {
            string shipped = Cliver.Log.AppDir + "/" + Path.GetFileName(Settings.General.__File);
            string url = BaseUrl + "/other.json";
            File.WriteAllText(shipped, "{\"UpdateInfoUrl\": \"" + url + "\"}");
            int exits = p.Exits;
            try
            {
                Begin("postinstall");
            }
            finally
            {
                File.Delete(shipped);
            }
            Assert.Equal(url, Settings.General.UpdateInfoUrl);
            Assert.Contains(url, File.ReadAllText(Settings.General.__File));
            Assert.Equal(exits + 1, p.Exits);

            Begin("postinstall");
            Assert.Contains("Not found initial settings file: " + shipped, File.ReadAllText(Cliver.Log.Main.Path));
            Assert.Equal(exits + 2, p.Exits);
        }

        [Fact]
        public void UpdateAtStart()
        {
            Assert.True(p.HasDialog(MessageType.QUESTION, "There is a newer version of " + Program.AppName));
            Assert.Equal(File.ReadAllBytes(Updates + "/setup.sh"), File.ReadAllBytes(SetupFile));
            File.Delete(SetupFile + ".launched");
            p.Exit("Test.");
            WaitFor(() => File.Exists(SetupFile + ".launched"));
            Assert.True(p.HasDialog(MessageType.INFORM, "The newer application setup will start now."));
        }
    }
}
