/*
 * Modal dialog that edits a check-in's comment and draft flag and records which of its four
 * buttons closed it. The constructor fills the controls from the caller's CheckInParameters, each
 * button handler sets Action and closes the window, and Get writes the edited values and Action
 * back once ShowDialog has returned.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace IxveVik
{
    public partial class CheckInWindow : Window
    {
        /// <summary>
        /// Closing the window without a button, e.g. by the title-bar close, leaves
        /// CONTINUE.
        /// </summary>
        public BriraVan.PlatformApi.Action Action { get; private set; } = BriraVan.PlatformApi.Action.CONTINUE;

        /// <summary>
        /// documentName only appears in the title, while checkInParameters supplies the initial
        /// comment and draft state.
        /// </summary>
        public CheckInWindow(string documentName, BriraVan.PlatformApi.CheckInParameters checkInParameters)
        {
            InitializeComponent();
            Icon = Cliver.Win.AssemblyRoutines.GetAppIconImageSource();

            Title = BriraVan.Program.AppName + ": Check-in " + documentName;
            comment.Text = checkInParameters.Comment;
            isDraft.IsChecked = checkInParameters.IsDraft;
        }

        /// <summary>
        /// Copies the dialog state back into the caller's parameters; call it after the dialog closes.
        /// </summary>
        public void Get(ref BriraVan.PlatformApi.CheckInParameters checkInParameters)
        {
            checkInParameters.Comment = comment.Text;
            // IsChecked is a nullable bool, so a null state counts as not a draft.
            checkInParameters.IsDraft = isDraft.IsChecked == true;
            checkInParameters.Action = Action;
        }

        void checkInAndContinue(object sender, EventArgs e)
        {
            Action = BriraVan.PlatformApi.Action.CHECKIN;
            Close();
        }

        void continueEditing(object sender, EventArgs e)
        {
            Action = BriraVan.PlatformApi.Action.CONTINUE;
            Close();
        }

        void checkInAndExit(object sender, EventArgs e)
        {
            Action = BriraVan.PlatformApi.Action.CHECKIN_EXIT;
            Close();
        }

        void cancelCheckOutAndExit(object sender, EventArgs e)
        {
            // Only the first button, OK at index 0, goes on. Cancel or any other result keeps the
            // dialog open with Action unchanged.
            if (Program.PlatformApi.ShowMessage(true, BriraVan.PlatformApi.MessageType.EXCLAIM, "Exit without checking-in unsaved changes?", new string[] { "OK", "Cancel" }) != 0)
                return;
            Action = BriraVan.PlatformApi.Action.CANCEL_EXIT;
            Close();
        }
    }
}
