/*
 * Declares the general user settings loaded through Cliver: update checking, the update info URL,
 * the web timeout and the editor-choice flag. The Postinstall action overwrites UpdateInfoUrl from
 * a shipped copy of this file.
 */
using Cliver;

namespace BriraVan
{
    public class Settings
    {
        [Cliver.Settings.Obligatory]
        public static readonly GeneralSettings General;
        /// <summary>
        /// main application settings class
        /// </summary>
        public class GeneralSettings : UserSettings
        {
            public bool CheckForUpdates = true;
            public string UpdateInfoUrl = "https://updates.example/checkout/EditorWin.VersionInfo";
            public int WebTimeoutInSec = 60;
            public bool LetChooseEditor = false;

            public override void Saving()
            {
            }

            public override void Loaded()
            {
            }
        }
    }
}
