/*
 * Runs a single document editing session. StartEditingDocument records the document, checks it
 * out, downloads it unless the user keeps a local copy, opens it in an editor and starts a file
 * watcher. A save, once the file has been quiet for half a second, starts a thread that asks the
 * user for check-in parameters, checks in and checks out again when needed. BeginExit waits until
 * those threads have ended, then closes or keeps the document and exits through the platform.
 * Document is assigned only in StartEditingDocument, so one process edits one document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using static BriraVan.PlatformApi;

namespace BriraVan
{
    public class EditHandler
    {
        public static string UploadingDirectory { get; private set; }//needs clearing at the beginning

        /// <summary>
        /// A second call is refused while a document is held: a different ID gets a warning and the
        /// same ID gets a notice. Failures while starting end the session on an exit thread.
        /// Network errors call BeginExit(false), which leaves the document as it is. Any other
        /// error calls BeginExit(true), which tries to close it.
        /// </summary>
        public static void StartEditingDocument(Document Document)
        {
            if (EditHandler.Document != null)
            {
                string m;
                MessageType messageType;
                if (EditHandler.Document.Id != Document.Id)
                {
                    m = "There is another document currently open. Please check-in it and then repeat.";
                    messageType = MessageType.EXCLAIM;
                }
                else
                {
                    m = "Document with ID=" + Document.Id + " is already open. Please check its status in Main window.";
                    messageType = MessageType.INFORM;
                }
                Log.Write(messageType, m);
                Program.PlatformApi.ShowOkMessage(true, messageType, m);
                return;
            }

            // This is set up once per process. A leftover uploading directory from an earlier run
            // is deleted with its contents and created empty, and later calls keep the same path
            // and contents.
            if (UploadingDirectory == null)
            {
                UploadingDirectory = Program.PlatformApi.TemporaryFileDirectory + Path.DirectorySeparatorChar + "uploading";
                if (Directory.Exists(UploadingDirectory))
                    Directory.Delete(UploadingDirectory, true);
                Directory.CreateDirectory(UploadingDirectory);
            }

            // Document is assigned before startDocument runs, because startDocument, the watcher
            // handlers and exit all read this static. It is never cleared, so every later call is
            // refused above.
            EditHandler.Document = Document;

            try
            {
                startDocument();
            }
            catch (WebException e)
            {
                Log.Write(e);
                string e_tail = "\r\nPlease login into the site with your web browser and try again.";
                if (DalvitixApi.IsUnauthorizedException(e))
                    Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, "Unable to get authorized." + e_tail);
                else
                    Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, "Network error:\r\n" + e.Message + e_tail);
                BeginExit(false);
            }
            catch (Exception e)
            {
                Log.Write(e);
                // A LogException is logged here without a dialog. A MessageException is shown with
                // its own message type, and anything else is shown with full exception details.
                if (!(e is LogException))
                {
                    if (e is MessageException me)
                        Program.PlatformApi.ShowOkMessage(true, me.MessageType, e.Message);
                    else
                        Program.PlatformApi.ShowOkMessage(true, e, true);
                }
                BeginExit(true);
            }
        }
        internal static Document Document { get; private set; }

        /// <summary>
        /// Order matters here. The remote info is required first, and the local-copy choice is made
        /// before CheckOut. The old file is removed and replaced only after CheckOut returns, so a
        /// failed checkout leaves the local copy untouched.
        /// </summary>
        private static void startDocument()
        {
            Log.Write(MessageType.INFORM, @"Started: EditHandler for " + Document.Name);
            Program.PlatformApi.ShowProgress(false, Document, "Checking-out...");

            if (Document.RemoteInfo == null)
                throw new MessageException("Could not retrieve the document's info.");

            // The local copy is offered only when it exists and either the document is still
            // checked out for this user or its write time is not older than the remote one. Only
            // button 0 keeps it; any other answer, including a null result, uses the remote
            // version.
            bool use_remote_version = true;
            if (File.Exists(Document.File))
            {
                if (Document.CheckedOutForUser)
                {
                    if (Program.PlatformApi.ShowMessage(true, MessageType.QUESTION, "There is a local copy of " + Document.Name + " in the temporary folder which was not checked-in.", new string[] { "Open local copy", "Use remote version" }) == 0)
                        use_remote_version = false;
                }
                else if (File.GetLastWriteTimeUtc(Document.File) >= Document.RemoteInfo.LastWriteTimeUtc)
                {
                    if (Program.PlatformApi.ShowMessage(true, MessageType.QUESTION, "There is a local copy of " + Document.Name + " in the temporary folder which is newer than the remote version.", new string[] { "Open local copy", "Use remote version" }) == 0)
                        use_remote_version = false;
                }
            }

            Document.CheckOut();

            if (use_remote_version)
            {
                // Deletion is retried until it succeeds. When it throws, for example because an
                // editor holds the file, the user either keeps the local copy or retries. Keeping
                // it skips download and editor launch and only starts the watcher.
                while (File.Exists(Document.File))
                {
                    try
                    {
                        File.Delete(Document.File);
                    }
                    catch
                    {
                        if (Program.PlatformApi.ShowMessage(true, MessageType.QUESTION, "The local copy of " + Document.Name + " in the temporary folder seems to be open by an editing application. You can proceed editing it, otherwise, please close the editing application to overwrite the file.", new string[] { "Use local copy", "Use remote version" }) == 0)
                        {
                            Log.Write(MessageType.INFORM, "User has chosen to proceed editing the local file.");
                            startFileWatcher();
                            return;
                        }
                        continue;
                    }
                    break;
                }

                Document.Download();
                // Backdating the downloaded file a hundred years makes an untouched copy look
                // older than the remote version on the next start, so no local-copy question is
                // asked for it. Any save by the editor then moves the write time away from the
                // baseline the watcher records.
                File.SetLastWriteTime(Document.File, DateTime.Now.AddYears(-100));
            }

            Program.PlatformApi.ShowProgress(false, Document, "Checked-out. You can edit the document.");
            Log.Write(MessageType.INFORM, "Starting editor for file " + Document.File);
            // A false result becomes a LogException, which StartEditingDocument logs without a
            // dialog before calling BeginExit(true).
            if (!Program.PlatformApi.OpenFileInEditor(Document.File, Document.ChooseEditor))
                throw new LogException("No application was chosen for Document.File " + Document.File);
            Log.Write(MessageType.INFORM, "Editor process started.");

            startFileWatcher();
        }

        static FileSystemWatcher fileSystemWatcher = null;

        static void startFileWatcher()
        {
            // The current write time is the baseline, and a Changed event that leaves it unchanged
            // is ignored below.
            FileInfo fi = new FileInfo(Document.File);
            fileLastWriteTime = fi.LastWriteTime;

            // Each call replaces the watcher, disposing the previous one so only one raises
            // events.
            if (fileSystemWatcher != null)
                fileSystemWatcher.Dispose();

            fileSystemWatcher = new FileSystemWatcher();
            fileSystemWatcher.Path = Program.PlatformApi.TemporaryFileDirectory;
            fileSystemWatcher.Filter = Path.GetFileName(Document.File);
            fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Security | NotifyFilters.Size;
            fileSystemWatcher.IncludeSubdirectories = false;

            fileSystemWatcher.Error += new ErrorEventHandler((object sender, ErrorEventArgs e) =>
            {
                Log.Write(e.GetException());
            });

            // Changed can fire several times for one save. Only events for this exact path that
            // move the write time past the recorded value are passed on, and the new value becomes
            // the baseline.
            fileSystemWatcher.Changed += new FileSystemEventHandler((object sender, FileSystemEventArgs e) =>
            {
                if (e.FullPath != Document.File)
                    return;
                fi = new FileInfo(Document.File);
                if (fileLastWriteTime == fi.LastWriteTime)
                    return;

                fileLastWriteTime = fi.LastWriteTime;
                Log.Write(MessageType.INFORM, "File changed: " + fi.FullName);

                onFileChangedEvent();
            });

            fileSystemWatcher.EnableRaisingEvents = true;
            Log.Write(MessageType.INFORM, "FileSystemWatcher started for " + fileSystemWatcher.Path + Path.DirectorySeparatorChar + fileSystemWatcher.Filter);
        }
        static Thread fileChangedEventHandlerThread = null;
        static DateTime fileLastWriteTime;

        /// <summary>
        /// This debounces saves: while the waiting thread is alive, further events are dropped. The
        /// thread polls every 100 ms until the file's write time is at least 500 ms old. A write at
        /// t lets it go at t+500 ms, but another write at t+300 ms pushes that to t+800 ms. Then,
        /// if the file still exists, it starts a check-in through onFileChanged.
        /// </summary>
        static void onFileChangedEvent()
        {
            if (fileChangedEventHandlerThread != null && fileChangedEventHandlerThread.IsAlive)
                return;

            fileChangedEventHandlerThread = new Thread(new ThreadStart(() =>
            {
                while (File.GetLastWriteTime(Document.File).AddMilliseconds(500) > DateTime.Now)
                    Thread.Sleep(100);
                if (fileChangedEventHandlerThread == null)
                    return;

                FileInfo fi = new FileInfo(Document.File);
                if (!fi.Exists)//if the file was deleted
                    return;

                Log.Write(MessageType.INFORM, "File change ended: " + fi.FullName + "\r\nfileLastWriteTime=" + fi.LastWriteTime + "\r\nfileLastSize=" + fi.Length);

                onFileChanged();
            }
            ));
            fileChangedEventHandlerThread.Start();
        }

        /// <summary>
        /// Holds one thread per check-in started by onFileChanged. The list is guarded by locking
        /// itself, and BeginExit waits until it is empty.
        /// </summary>
        private static readonly List<Thread> fileChangeHandlerThreads = new List<Thread>();

        /// <summary>
        /// Exiting is checked before starting the thread and again inside it, so a check-in that
        /// has not yet begun does not run once an exit is under way.
        /// </summary>
        private static void onFileChanged()
        {
            if (Exiting)
                return;

            // Start and Add happen under the same lock areAllUpdatesHandled takes, so the exit
            // thread cannot find the list empty between the two steps.
            lock (fileChangeHandlerThreads)
            {
                Thread t = new Thread(new ThreadStart(() =>
                {
                    if (Exiting)
                        return;

                    PlatformApi.CheckInParameters checkInParameters;
                    // If asking the user fails, the change is not checked in and the session ends
                    // through BeginExit(false), which does not close the document.
                    try
                    {
                        Document.GetCheckInParametersFromUser(out checkInParameters);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e);
                        string tail = "\r\nYour changes could not be checked-in.\r\nPlease checkout the same document again to save your changes remotely.";
                        if (!(e is LogException))
                        {
                            if (e is MessageException me)
                                Program.PlatformApi.ShowOkMessage(true, me.MessageType, e.Message + tail);
                            else
                                Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, e.Message + tail);
                        }
                        BeginExit(false);
                        return;
                    }

                    //this should prevent from arising "Another upload is in progress for this document." exception
                    lock (Document)
                    {
                        try
                        {
                            Document.CheckIn(checkInParameters);
                        }
                        catch (Exception e)
                        {
                            // A lost login gets its own message and other network errors show
                            // their text. Like any other failure, this ends the session with
                            // BeginExit(false).
                            Log.Write(e);
                            string tail = "\r\nYour changes could not be checked-in.\r\nPlease checkout the same document again to save your changes remotely.";
                            if (e is WebException wse)
                            {
                                if (DalvitixApi.IsUnauthorizedException(wse))
                                    Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, "You have unexpectedly logged out from the system." + tail);
                                else
                                    Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, "Network error:\r\n" + e.Message + tail);
                            }
                            else if (!(e is LogException))//LogException is postponed to this level from below where it is logged and optionally shown to the user with highlighted messages.
                            {
                                if (e is MessageException me)
                                    Program.PlatformApi.ShowOkMessage(true, me.MessageType, e.Message + tail);
                                else
                                    Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, e.Message + tail);
                            }
                            BeginExit(false);
                            return;
                        }

                        // If CheckIn leaves the document no longer checked out for this user and
                        // no exit is under way, it is checked out again so later saves can still
                        // be checked in. A failure here is reported but does not end the session.
                        if (!Document.CheckedOutForUser && !Exiting)
                        {
                            try
                            {
                                Program.PlatformApi.ShowProgress(false, Document, "Checking-out...");
                                Document.CheckOut();
                                Program.PlatformApi.ShowProgress(false, Document, "Checked-out. You can edit the document.");
                            }
                            catch (Exception e)
                            {
                                Log.Write(e);
                                string tail = "\r\nThe updated document has been checked-in successfully but can't be checked-out.\r\nIf you want to proceed with editing the document, please re-checkout it again.";
                                if (e is WebException wse)
                                {
                                    if (DalvitixApi.IsUnauthorizedException(wse))
                                        Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, "You have unexpectedly logged out from the system." + tail);
                                    else
                                        Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, "Network error:\r\n" + e.Message + tail);
                                }
                                else if (!(e is LogException))//LogException is postponed to this level from below where it is logged and optionally shown to the user with highlighted messages.
                                {
                                    if (e is MessageException me)
                                        Program.PlatformApi.ShowOkMessage(true, me.MessageType, e.Message + tail);
                                    else
                                        Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, e.Message + tail);
                                }
                            }
                        }
                    }
                }
                ));
                t.Start();
                fileChangeHandlerThreads.Add(t);
            }
        }
        /// <summary>
        /// Drops finished threads from the list and reports whether none remain; dead threads are
        /// pruned only here.
        /// </summary>
        static bool areAllUpdatesHandled()
        {
            lock (fileChangeHandlerThreads)
            {
                fileChangeHandlerThreads.RemoveAll(x => !x.IsAlive);
                return fileChangeHandlerThreads.Count == 0;
            }
        }

        private static Thread exitingThread = null;
        /// <summary>
        /// Calling this again while an exit is running returns the running thread instead of
        /// starting another, so the first closeDocument value wins. The thread polls every 100 ms
        /// until all check-in threads have ended, then calls exit.
        /// </summary>
        public static Thread BeginExit(bool closeDocument)
        {
            if (exitingThread != null && exitingThread.IsAlive)
                return exitingThread;

            Log.Write(MessageType.INFORM, "Exiting...");
            exitingThread = new Thread(new ThreadStart(() =>
            {
                while (!areAllUpdatesHandled())
                    Thread.Sleep(100);

                exit(closeDocument);
            }
            ));
            exitingThread.Start();
            return exitingThread;
        }

        /// <summary>
        /// True only while the exit thread is alive.
        /// </summary>
        public static bool Exiting => exitingThread != null && exitingThread.IsAlive;

        /// <summary>
        /// With closeDocument set, Document.Close is tried and success is reported. On failure the
        /// error is shown, followed by the same state message the other branch shows. The
        /// platform's Exit runs at the end in every case.
        /// </summary>
        static void exit(bool closeDocument)
        {
            if (Document != null)
            {
                if (closeDocument)
                {
                    Log.Write(MessageType.INFORM, "Document if any will be closed and local copy deleted.");
                    try
                    {
                        Document.Close();
                        Program.PlatformApi.ShowOkMessage(true, MessageType.INFORM, "Document " + Document.Name + " has been successfully checked-in.\r\nYou can now close the application you are using to edit this document, further changes will not be monitored.");
                    }
                    catch (Exception e)
                    {
                        Log.Write(e);
                        if (e is WebException wse)
                        {
                            if (DalvitixApi.IsUnauthorizedException(wse))
                                Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, "You have unexpectedly logged out from the system.");
                            else
                                Program.PlatformApi.ShowOkMessage(true, MessageType.ERROR, "Network error:\r\n" + e.Message);
                        }
                        else if (!(e is LogException))//LogException is postponed to this level from below where it is logged and optionally shown to the user with highlighted messages.
                        {
                            if (e is MessageException me)
                                Program.PlatformApi.ShowOkMessage(true, me.MessageType, e.Message);
                            else
                                Program.PlatformApi.ShowOkMessage(true, e, true);
                        }

                        if (Document.CheckedOutForUser)
                        {
                            if (Document.CreatedLocally)
                                Program.PlatformApi.ShowOkMessage(true, MessageType.INFORM, "Further changes at the document will not be monitored.\r\nThe document remains checked-out and its local copy is kept.");
                            else
                                Program.PlatformApi.ShowOkMessage(true, MessageType.INFORM, "Further changes at the document will not be monitored.\r\nThe document remains checked-out.");
                        }
                        else if (Document.CreatedLocally)
                            Program.PlatformApi.ShowOkMessage(true, MessageType.INFORM, "Further changes at the document will not be monitored.\r\nThe document has been checked-in.");
                    }
                }
                else
                {
                    Log.Write(MessageType.INFORM, "Document if any will remain open and its local copy kept.");

                    if (Document.CheckedOutForUser)
                    {
                        if (Document.CreatedLocally)
                            Program.PlatformApi.ShowOkMessage(true, MessageType.INFORM, "Further changes at the document will not be monitored.\r\nThe document remains checked-out and its local copy is kept.");
                        else
                            Program.PlatformApi.ShowOkMessage(true, MessageType.INFORM, "Further changes at the document will not be monitored.\r\nThe document remains checked-out.");
                    }
                    else if (Document.CreatedLocally)
                        Program.PlatformApi.ShowOkMessage(true, MessageType.INFORM, "Further changes at the document will not be monitored.\r\nThe document has been checked-in.");
                }
            }

            Program.PlatformApi.Exit(null, false);
        }
    }
}
