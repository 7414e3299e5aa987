/*
 * Dialog for the general settings. It copies Settings.General into its controls on construction;
 * OK writes them back and saves, while Cancel closes without saving. It also opens the log and
 * temporary folders.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using BriraVan;
using System.Diagnostics;

namespace IxveVik
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            Icon = Cliver.Win.AssemblyRoutines.GetAppIconImageSource();
            Title = BriraVan.Program.AppName + ": Settings";
            load_settings();
        }

        void load_settings()
        {
            checkForUpdates.IsChecked = Settings.General.CheckForUpdates;
            updateInfoUrl.Text = Settings.General.UpdateInfoUrl;
            letChooseEditor.IsChecked = Settings.General.LetChooseEditor;
        }

        void viewLog_Click(object sender, EventArgs e)
        {
            // If the log file exists, Explorer opens with it selected. Otherwise the log working
            // folder is opened.
            if (System.IO.File.Exists(Cliver.Log.Main.Path))
                System.Diagnostics.Process.Start("explorer.exe", "/select, \"" + Cliver.PathRoutines.GetNormalizedPath(Cliver.Log.Main.Path) + "\"");
            else
                Process.Start(Cliver.Log.WorkDir);
        }

        void cancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        void ok_Click(object sender, EventArgs e)
        {
            try {
                Settings.General.CheckForUpdates = checkForUpdates.IsChecked == true;
                Settings.General.UpdateInfoUrl = updateInfoUrl.Text;
                Settings.General.LetChooseEditor = letChooseEditor.IsChecked == true;
                Settings.General.Save();
                Close();
            }
            catch (Exception ex)
            {
                // On a failed assignment or save, the error is shown and Reload discards the
                // values already assigned. The window then stays open for correction.
                Log.Write(ex);
                Program.PlatformApi.ShowOkMessage(false, PlatformApi.MessageType.ERROR, ex.Message);
                Settings.General.Reload();
            }
        }

        void viewTempFolder_Click(object sender, EventArgs e)
        {
            Process.Start(Program.PlatformApi.TemporaryFileDirectory);
        }

        private void checkForUpdates_Changed(object sender, RoutedEventArgs e)
        {
            // The update URL box is editable only while update checks are on; a null IsChecked
            // counts as off.
            updateInfoUrl.IsEnabled = checkForUpdates.IsChecked == true;
        }

    }
}
