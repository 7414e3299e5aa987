/*
 * Entry logic shared by every platform. Initialize stores the platform object and starts settings
 * loading and the update check. Begin then reads the command line, picks an action by its leading
 * word and runs it on a background thread. The action is a document edit through EditHandler, a
 * post-install settings copy, or the settings editor. Named parameters are read from the same
 * string by getParameter.
 */
using Cliver;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using static BriraVan.PlatformApi;

namespace BriraVan
{
    public static class Program
    {
        public static readonly string AppName;
        public static readonly Version AppVersion;

        /// <summary>
        /// The version comes from the entry assembly file's product version. The Version
        /// constructor throws if that text is not a parsable version.
        /// </summary>
        static Program()
        {
            AppVersion = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion);
            AppName = "Dalvitix Check Out Utility " + AppVersion;
        }

        /// <summary>
        /// This must run before Begin. PlatformApi is stored first because Begin and EditHandler
        /// read it, and the updater receives it.
        /// </summary>
        public static void Initialize(PlatformApi pa)
        {
            PlatformApi = pa;

            PlatformApi.Initialize();

            Config.Reload(null, false);

            Log.Write(MessageType.INFORM, "Version: " + AppVersion);

            Updater.BeginCheckForNewerVersion(PlatformApi);
        }

        public static PlatformApi PlatformApi { get; private set; }

        /// <summary>
        /// Finds name=value after the start, whitespace or an ampersand, ending lazily at
        /// whitespace, an ampersand, a quote or the end, then trims and URL-decodes it. For
        /// "documentId=42&amp;documentName=My%20File", documentName gives "My File". The sentinel
        /// default means no default, so a missing parameter then throws a MessageException.
        /// </summary>
        private static string getParameter(string parameters, string name, string defaultValue = "__EXCEPTION__")
        {
            if (parameters != null)
            {
                Match m = Regex.Match(parameters, @"(?:^|\s|&)" + name + @"\s*=(.*?)(?:\s|&|$|\"")", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success)
                    return System.Web.HttpUtility.UrlDecode(m.Groups[1].Value.Trim());
            }
            if (defaultValue != "__EXCEPTION__")
                return defaultValue;
            throw new MessageException("No parameter '" + name + "' was found in the command line: \r\n" + parameters);
        }

        public enum Actions { OpenSettings, EditDocument, Postinstall, Undefined }

        /// <summary>
        /// Only the leading word counts, ignoring case and leading space, and dalvitix is tried
        /// first. Blank or unrecognised input is Undefined, which opens settings.
        /// </summary>
        public static Actions GetAction(string parameters)
        {
            if (string.IsNullOrWhiteSpace(parameters))
                return Actions.Undefined;
            if (Regex.IsMatch(parameters, @"^\s*dalvitix", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                return Actions.EditDocument;
            if (Regex.IsMatch(parameters, @"^\s*postinstall", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                return Actions.Postinstall;
            if (Regex.IsMatch(parameters, @"^\s*opensettings", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                return Actions.OpenSettings;
            return Actions.Undefined;
        }

        static Thread t = null;//there should not be more than one instance of the application

        /// <summary>
        /// A new action is refused while the previous one still runs. The thread is a background
        /// one so it does not keep the process alive, and STA, where the platform has apartments,
        /// so it can host UI dialogs.
        /// </summary>
        public static void Begin(string parameters)
        {
            if (t != null && t.IsAlive)
            {
                PlatformApi.ShowOkMessage(true, MessageType.EXCLAIM, AppName + " is busy. Please close it or wait some time and then try again.");
                return;
            }

            t = new Thread(new ThreadStart(() =>
            {
                try
                {
                    Log.Write(MessageType.INFORM, "Begin(): " + parameters);
                    Actions action = GetAction(parameters);
                    Log.Write(MessageType.INFORM, "action: " + action);
                    switch (action)
                    {
                        case Actions.EditDocument:
                            // baseUrl, cookies and documentId are required and throw when missing.
                            // parentId and documentName default to empty. chooseEditor is true for
                            // any value except 0, so a missing one means false.
                            DalvitixApi ca = new DalvitixApi(PlatformApi, getParameter(parameters, "baseUrl"), getParameter(parameters, "cookies"));
                            EditHandler.StartEditingDocument(new Document(PlatformApi, ca, getParameter(parameters, "documentId"), getParameter(parameters, "parentId", ""), System.Net.WebUtility.UrlDecode(getParameter(parameters, "documentName", "")), getParameter(parameters, "chooseEditor", "0") != "0"));
                            break;
                        case Actions.Postinstall:
                            // The settings file shipped beside the application supplies
                            // UpdateInfoUrl, which is copied into the user settings and saved only
                            // when it differs.
                            string site_settings_file = Cliver.Log.AppDir + Path.DirectorySeparatorChar + PathRoutines.GetFileName(Settings.General.__File);
                            Settings.GeneralSettings s = Serializable.Load<Settings.GeneralSettings>(site_settings_file);
                            if (s == null)
                                Log.Write(MessageType.ERROR, "Not found initial settings file: " + site_settings_file);
                            else if (Settings.General.UpdateInfoUrl != s.UpdateInfoUrl)
                            {
                                Settings.General.UpdateInfoUrl = s.UpdateInfoUrl;
                                Settings.General.Save();
                            }

                            // Control then continues into the settings editor through the goto.
                            PlatformApi.Exit("Postinstall case.", true);
                            goto case Actions.OpenSettings;
                        case Actions.OpenSettings:
                        case Actions.Undefined:
                            PlatformApi.EditSettings();
                            break;
                        default:
                            throw new Exception("Unknown option: " + action);
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e);
                    PlatformApi.ShowOkMessage(false, e, true);
                    PlatformApi.Exit(e.Message);
                }
            }
            ));
            t.IsBackground = true;
            t.TrySetApartmentState(ApartmentState.STA);
            t.Start();
        }
    }
}
