/*
 * Base class for the platform layer. Its public dialog methods log the text and buttons and then
 * call protected abstract methods that a concrete platform implements. Progress, editor launch,
 * check-in parameters, settings, encryption key and exit are left abstract.
 */
using System;

namespace BriraVan
{
    public abstract class PlatformApi
    {
        /// <summary>
        /// This reads the abstract TemporaryFileDirectory, so the concrete class must have it ready
        /// before Program.Initialize calls this method.
        /// </summary>
        public void Initialize()
        {
            Log.Write(MessageType.INFORM, "TemporaryFileDirectory=" + TemporaryFileDirectory);
        }

        public abstract string TemporaryFileDirectory { get; }

        protected abstract void showOkMessage(bool topMost, MessageType messageType, string message);
        public void ShowOkMessage(bool topMost, MessageType messageType, string message)
        {
            Log.Write(MessageType.INFORM, "[DIALOG: " + messageType + " (buttons: OK)] " + message);
            showOkMessage(topMost, messageType, message);
        }
        /// <summary>
        /// With showDetails, the dialog shows the whole chain from Log.GetExceptionDetails;
        /// otherwise it shows only the top message. It is always shown as ERROR.
        /// </summary>
        public void ShowOkMessage(bool topMost, Exception exception, bool showDetails)
        {
            string s = showDetails ? Log.GetExceptionDetails(exception) : exception.Message;
            Log.Write(MessageType.INFORM, "[DIALOG: " + MessageType.ERROR + " (buttons: OK)] " + s);
            showOkMessage(topMost, MessageType.ERROR, s);
        }

        protected abstract int? showMessage(bool topMost, MessageType messageType, string message, string[] buttons, int default_button = 0);
        public abstract void ShowProgress(bool bring2Front, Document document, string state);
        public abstract void ShowProgress(Document document, double progress);

        /// <summary>
        /// Returns the index of the chosen button, or null, and logs both the dialog and the
        /// result. Callers in EditHandler treat only 0 as choosing the first button.
        /// </summary>
        public int? ShowMessage(bool topMost, MessageType messageType, string message, string[] buttons, int default_button = 0)
        {
            Log.Write(MessageType.INFORM, "[DIALOG: " + messageType + " (buttons: " + string.Join(",", buttons) + ")] " + message);
            int? r = showMessage(topMost, messageType, message, buttons, default_button);
            Log.Write(MessageType.INFORM, "[DIALOG] chosen button: " + r);
            return r;
        }

        public enum MessageType { INFORM, EXCLAIM, WARNING, ERROR, QUESTION };

        public abstract bool OpenFileInEditor(string file, bool chooseEditor);

        public enum Action { CHECKIN_EXIT, CANCEL_EXIT, CHECKIN, CONTINUE };
        public class CheckInParameters
        {
            public string Comment;
            public bool IsDraft;
            public Action Action;
            internal string InstanceFile;
        }
        public abstract void GetCheckInParameters(string documentName, ref CheckInParameters checkInParameters);

        /// <summary>
        /// Updater.LaunchSetupIfExists is called, with forced negated, before the abstract exit
        /// runs.
        /// </summary>
        public void Exit(string message, bool forced = false)
        {
            Log.Write(MessageType.INFORM, "Exit(): " + message);
            Updater.LaunchSetupIfExists(Program.PlatformApi, !forced);
            exit();
        }

        public abstract void EditSettings();

        public abstract string GetEncryptionKeyForComputer();

        protected abstract void exit();
    }
}
