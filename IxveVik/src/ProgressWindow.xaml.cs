/*
 * Main window showing the current document, a status line and a progress bar, with exit, settings
 * and document-opening buttons. The constructor stores the instance in the static This, so the
 * static Show overloads used by PlatformApi work only after it has run; they marshal every update
 * onto the window's dispatcher. Processing starts from Loaded with the first command-line
 * argument.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BriraVan;
using System.ComponentModel;
using System.Windows.Threading;

namespace IxveVik
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Holds the last non-null document passed to Show. The open-document buttons act on it and
        /// do nothing while it is null.
        /// </summary>
        static Document document;

        public ProgressWindow ()
        {
            InitializeComponent();
            Icon = Cliver.Win.AssemblyRoutines.GetAppIconImageSource();

            This = this;
            This.Topmost = false;
            progress.Visibility = Visibility.Hidden;
            documentName.Content = "";
            state.Content = "";
            Title = BriraVan.Program.AppName;
            Closing += (object sender, CancelEventArgs e) =>
            {
                // After the Exit button, the close goes through without asking. Otherwise button 0
                // terminates the application, and Cancel, the default, cancels the close.
                if (exitClicked)
                    return;
                if (Program.PlatformApi.ShowMessage(false, PlatformApi.MessageType.EXCLAIM, "The application will exit immediately so that uncompleted actions, if any, will be terminated.", new string[] { "Exit", "Cancel" }, 1) == 0)
                    Program.PlatformApi.Exit("Terminating by user demand.", true);
                else
                    e.Cancel = true;

            };
            openLocalDocument.IsEnabled = false;
            string parameters = null;
            var args = Environment.GetCommandLineArgs();
            // Only the first argument after the executable path is used. With none, Begin receives
            // null.
            if (args.Length > 1)
                parameters = args[1];
            Loaded += (e, x) => { Program.Begin(parameters); };
        }

        static internal ProgressWindow This { get; private set; }

        static internal void Show(bool bring2Front, Document document, string state)
        {
            This.Dispatcher.Invoke(() => {
                if (This.Visibility != Visibility.Visible)
                    This.Show();
                // A null document or state keeps what is already shown, so callers can update just
                // one of them.
                if (document != null)
                {
                    ProgressWindow.document = document;
                    This.documentName.Content = document.Name;
                    This.openLocalDocument.IsEnabled = document.File != null;
                }
                if (state != null)
                    This.state.Content = state;
                if (bring2Front)
                    This.Activate();
            });
        }

        /// <summary>
        /// A negative progress hides the bar; otherwise the fraction is shown on the 0–100 scale set
        /// in XAML.
        /// </summary>
        static internal void Show(Document document, double progress)
        {
            This.Dispatcher.Invoke(() =>
            {
                if (progress < 0)
                    This.progress.Visibility = Visibility.Hidden;
                else
                {
                    This.progress.Visibility = Visibility.Visible;
                    // E.g. 0.4 with a Maximum of 100 sets the bar to 40.
                    This.progress.Value = progress * This.progress.Maximum;
                }
            });
        }

        bool exitClicked;
        void exit_Click(object sender, EventArgs e)
        {
            // Set before BeginExit so the Closing handler lets the window close without the
            // confirmation prompt.
            exitClicked = true;
            exit.Content = "Exiting...";
            Log.Write(PlatformApi.MessageType.INFORM, "Exiting by user request.");
            EditHandler.BeginExit(true);
        }

        private void openLocalDocument_Click(object sender, EventArgs e)
        {
            if (document != null)
                Program.PlatformApi.OpenFileInEditor(document.File, Settings.General.LetChooseEditor);
        }

        void openRemoteDocumentFolder_Click(object sender, EventArgs e)
        {
            if (document != null)
                System.Diagnostics.Process.Start(document.DalvitixApi.BaseUrl + "/intranet/documents/");
        }

        void settings_Click(object sender, EventArgs e)
        {
            // Queued with BeginInvoke so the click handler returns before the modal settings
            // window opens.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Program.PlatformApi.EditSettings();
            }));
        }
    }
}
