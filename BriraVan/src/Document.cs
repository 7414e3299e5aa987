/*
 * Tracks one document through a local edit. It fetches remote metadata on demand, checks the
 * document out and downloads it to a temporary file. It then copies that file aside for upload,
 * checks the copy in, and at the end releases any check-out and deletes the local file. File is
 * set only on the first read of RemoteInfo, so that read has to happen before Download or the copy
 * step. Locking the DalvitixApi here and again inside its methods nests on one monitor, which the
 * same thread re-enters without blocking.
 */
using System;
using Cliver;
using System.Threading;
using System.IO;

namespace BriraVan
{
    /// <summary>
    /// A single document being edited locally. It wraps the remote info, the local temporary copy,
    /// and the user's check-out state. Remote calls lock the shared DalvitixApi instance.
    /// </summary>
    public class Document
    {
        public readonly string Id;
        public readonly string ParentId;
        /// <summary>
        /// The remote title once RemoteInfo has loaded, otherwise the name passed in at
        /// construction.
        /// </summary>
        public string Name
        {
            get
            {
                if (this.documentInfo != null)
                    return documentInfo.Name;
                return htmlName;
            }
        }
        readonly string htmlName;

        /// <summary>
        /// Full path of the local temporary copy; null until RemoteInfo loads, and null again after
        /// Close deletes the file.
        /// </summary>
        public string File
        {
            get; private set;
        }

        /// <summary>
        /// True only while a path is assigned and the file exists on disk.
        /// </summary>
        public bool CreatedLocally
        {
            get
            {
                return File != null && System.IO.File.Exists(File);
            }
        }

        public readonly bool ChooseEditor;

        /// <summary>
        /// The answers from the previous check-in dialog, reused as defaults for the next one.
        /// </summary>
        PlatformApi.CheckInParameters lastCheckInParameters = new PlatformApi.CheckInParameters();

        private DalvitixApi.DocumentInfo documentInfo;
        internal DalvitixApi.DocumentInfo RemoteInfo
        {
            // Loads the info on first access and caches it. A failed load throws instead of
            // caching null, so the next access tries again.
            get
            {
                if (documentInfo == null)
                    lock (this.ca)
                    {
                        documentInfo = this.ca.GetDocumentInfo(Id);
                        if (documentInfo == null)
                            throw new MessageException("Unable to get the document info. Please check if the document exists.", PlatformApi.MessageType.ERROR);
                        // A fresh load resets the flag; the check-out state is not taken from the
                        // info.
                        CheckedOutForUser = false;
                        // Builds the temporary path from the id and the file-name part of the
                        // title: id "5" and title "rep.docx" give "5_rep.docx" inside
                        // TemporaryFileDirectory.
                        this.File = System.IO.Path.GetFullPath(this.pa.TemporaryFileDirectory + System.IO.Path.DirectorySeparatorChar + this.Id + "_" + System.IO.Path.GetFileName(documentInfo.Name));
                    }
                return documentInfo;
            }
        }

        PlatformApi pa;
        DalvitixApi ca;
        public bool CheckedOutForUser { get; private set; }

        internal Document(PlatformApi pa, DalvitixApi ca, string documentId, string parentId, string htmlDocumentName, bool chooseEditor)
        {
            this.pa = pa;
            this.ca = ca;
            this.Id = documentId;
            this.ParentId = parentId;
            this.htmlName = htmlDocumentName;
            // The editor choice is offered when either the caller or the settings ask for it.
            this.ChooseEditor = chooseEditor || Settings.General.LetChooseEditor;
        }

        public DalvitixApi DalvitixApi
        {
            get
            {
                return this.ca;
            }
        }

        /// <summary>
        /// Writes into File, which RemoteInfo sets. A false result from the API becomes a
        /// MessageException, and progress is shown through Program.PlatformApi.
        /// </summary>
        internal void Download()
        {
            lock (this.ca)
                if (!ca.Download(this.Id, this.ParentId, this.File, (progress) => { Program.PlatformApi.ShowProgress(this, progress); }))
                    throw new MessageException("Could not download the document.", PlatformApi.MessageType.ERROR);
        }

        /// <summary>
        /// The check-out request is sent even when the flag is already set, so a repeat call asks
        /// the server again.
        /// </summary>
        internal void CheckOut()
        {
            lock (this.ca)
            {
                if (this.CheckedOutForUser)
                    Log.Write(PlatformApi.MessageType.INFORM, "Document is already checked-out.");
                else
                    Log.Write(PlatformApi.MessageType.INFORM, "Checking-out...");

                // A false result means a success status other than 204; error statuses arrive as a
                // WebException from DalvitixApi and are not caught here.
                if (!ca.CheckOut(this.Id, this.ParentId))
                {
                    // The holder is read from RemoteInfo only to choose the message; a first read
                    // here also loads the info and sets File.
                    if (!string.IsNullOrWhiteSpace(this.RemoteInfo.CheckedOutByUserId))
                        throw new MessageException("Document is checked-out by another user.\r\nPlease retry when it is checked-in.", PlatformApi.MessageType.EXCLAIM);
                    else
                        throw new MessageException("Could not check-out the document.", PlatformApi.MessageType.EXCLAIM);
                }
                this.CheckedOutForUser = true;
            }
        }

        /// <summary>
        /// Shows the check-in dialog seeded with the last answers. For a check-in action it then
        /// copies the local file into the uploading directory as the file CheckIn will send. The
        /// dialog works on a clone, and the lock is not held while the dialog is open.
        /// </summary>
        internal void GetCheckInParametersFromUser(out PlatformApi.CheckInParameters checkInParameters)
        {
            lock (this.lastCheckInParameters)
                checkInParameters = Cliver.Serialization.Json.Clone<PlatformApi.CheckInParameters>(this.lastCheckInParameters);

            pa.GetCheckInParameters(this.Name, ref checkInParameters);

            // The new answers become the defaults for the next call.
            lock (this.lastCheckInParameters)
                this.lastCheckInParameters = checkInParameters;

            switch (checkInParameters.Action)
            {
                case PlatformApi.Action.CONTINUE:
                    break;
                case PlatformApi.Action.CANCEL_EXIT:
                    EditHandler.BeginExit(true);
                    break;
                default:
                    // The timestamp suffix keeps successive uploads apart.
                    string suffix = "_" + DateTime.Now.ToString("yy-MM-dd-HH-mm-ss");
                    // Captures the base name and the last extension: "C:\t\5_rep.docx" gives
                    // "5_rep" and ".docx". A name without an extension takes the suffix at its end.
                    var m = System.Text.RegularExpressions.Regex.Match(File, @".*[\/\\](.*)(\.[^\\\/]*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                    checkInParameters.InstanceFile = EditHandler.UploadingDirectory + System.IO.Path.DirectorySeparatorChar + (m.Success ? m.Groups[1].Value + suffix + m.Groups[2].Value : System.IO.Path.GetFileName(this.File) + suffix);
                    // File.Copy without overwrite throws when the target exists, and the timestamp
                    // has one-second resolution. So a copy made earlier in the same second is
                    // removed first.
                    if (System.IO.File.Exists(checkInParameters.InstanceFile))
                        System.IO.File.Delete(checkInParameters.InstanceFile);
                    // Close locks this same string instance before it deletes the file, so the
                    // copy cannot run during that deletion.
                    lock (File)
                    {
                        int retryIntervalInMs = 100;
                        // t runs from 0 and the throw comes at t = 10, so there are 11 attempts
                        // with 100 ms sleeps between them, about one second in all.
                        int tries = 10;
                        for (int t = 0; ; t++)
                        {
                            try
                            {
                                System.IO.File.Copy(File, checkInParameters.InstanceFile);
                                break;
                            }
                            catch (Exception e)
                            {
                                if (t >= tries)
                                    throw new MessageException("Could not get access to copy file " + File, e, PlatformApi.MessageType.ERROR);
                                Thread.Sleep(retryIntervalInMs);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Uploads the copy made by GetCheckInParametersFromUser and checks it in, then clears the
        /// check-out flag and deletes the copy. Returns at once when no copy path is set.
        /// </summary>
        internal void CheckIn(PlatformApi.CheckInParameters checkInParameters)
        {
            if (checkInParameters.InstanceFile == null)
                return;

            lock (this.ca)
            {
                Log.Write(PlatformApi.MessageType.INFORM, "Uploading...\r\nfile=" + checkInParameters.InstanceFile);
                this.pa.ShowProgress(checkInParameters.Action == PlatformApi.Action.CHECKIN_EXIT, this, "Checking-in...");

                string fileKey;
                if (!ca.Upload(checkInParameters.InstanceFile, this.Id, out fileKey, (progress) => { this.pa.ShowProgress(this, progress); }))
                    throw new MessageException("Could not upload file " + File, PlatformApi.MessageType.ERROR);

                Log.Write(PlatformApi.MessageType.INFORM, "Checking-in...:fileKey=" + fileKey);
                // Upload can succeed with a null key when the response lacks file_key; the
                // check-in request is then skipped.
                if (fileKey != null)
                    if (!ca.CheckIn(this.Id, fileKey, checkInParameters.Comment, checkInParameters.IsDraft))
                        throw new MessageException("Could not check-in document " + this.Name, PlatformApi.MessageType.ERROR);
                this.CheckedOutForUser = false;
                this.pa.ShowProgress(false, this, "Checked-in.");
            }
            // Exit starts only after the lock on the API has been released.
            if (checkInParameters.Action == PlatformApi.Action.CHECKIN_EXIT)
                EditHandler.BeginExit(true);

            // The uploaded copy is removed afterwards; a failed delete is only logged.
            if (System.IO.File.Exists(checkInParameters.InstanceFile))
                try { System.IO.File.Delete(checkInParameters.InstanceFile); } catch (Exception e) { Log.Write(e); }
        }

        /// <summary>
        /// Releases the check-out if it is held, then deletes the local copy. A failed cancel
        /// throws a warning before the file is touched, and a missing file throws. After deletion
        /// File is null, so a second Close skips the file step.
        /// </summary>
        internal void Close()
        {
            Log.Write(PlatformApi.MessageType.INFORM, "Closing document " + this.Name + "...");

            lock (this.ca)
            {
                if (this.CheckedOutForUser)
                {
                    this.pa.ShowProgress(false, this, "Cancelling check-out...");
                    if (!this.ca.CancelCheckOut(this.Id))
                        throw new MessageException("Could not cancel check-out of document " + this.Name, PlatformApi.MessageType.WARNING);
                    this.CheckedOutForUser = false;
                    this.pa.ShowProgress(false, this, "Check-out cancelled.");
                }
                if (File != null)
                    lock (File)
                    {
                        if (!System.IO.File.Exists(File))
                            throw new Exception("No file " + File + " exists to check-in!");

                        // A failed delete is logged, and File keeps its path.
                        try
                        {
                            Log.Write(PlatformApi.MessageType.INFORM, "Deleting... file=" + File);
                            System.IO.File.Delete(File);
                            File = null;
                        }
                        catch (Exception e) { Log.Write(e); }
                    }
            }

            Log.Write(PlatformApi.MessageType.INFORM, "Closed document " + this.Name);
        }
    }
}
