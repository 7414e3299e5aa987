/*
 * Windows/WPF implementation of the BriraVan.PlatformApi hooks: message boxes, the progress
 * display, opening a file in an editor, the check-in and settings dialogs, a per-computer key
 * string and exit. Dialog work is marshalled onto the WPF dispatcher, and progress goes to the
 * static ProgressWindow. The temporary folder path is fixed once in the constructor.
 */
using System;
using System.Drawing;
using System.ComponentModel;

namespace IxveVik
{
    public class PlatformApi : BriraVan.PlatformApi
    {
        public PlatformApi()
        {
            // Joins the system temp path with the process name, passes it to CreateDirectory and
            // keeps the normalized returned path for TemporaryFileDirectory.
            temporaryFileDirectory = Cliver.PathRoutines.GetNormalizedPath(Cliver.FileSystemRoutines.CreateDirectory(System.IO.Path.GetTempPath() + System.IO.Path.DirectorySeparatorChar + System.Diagnostics.Process.GetCurrentProcess().ProcessName, false));
        }

        readonly string temporaryFileDirectory;
        public override string TemporaryFileDirectory
        {
            get
            {
                return temporaryFileDirectory;
            }
        }

        protected override void showOkMessage(bool topMost, MessageType messageType, string message)
        {
            System.Drawing.Icon icon;
            // Maps each MessageType to a system icon. Any value outside the five handled cases
            // throws before a dialog is shown.
            switch (messageType)
            {
                case MessageType.INFORM:
                    icon = SystemIcons.Information;
                    break;
                case MessageType.EXCLAIM:
                    icon = SystemIcons.Exclamation;
                    break;
                case MessageType.WARNING:
                    icon = SystemIcons.Warning;
                    break;
                case MessageType.ERROR:
                    icon = SystemIcons.Error;
                    break;
                case MessageType.QUESTION:
                    icon = SystemIcons.Question;
                    break;
                default:
                    throw new Exception("Unknown option: " + messageType);
            }
            // There is a single OK button at index 0, so the dialog's result is ignored.
            Cliver.Wpf.Message.ShowDialog(BriraVan.Program.AppName, icon, message, new String[] { "OK" }, 0, null, null, null, topMost);
        }

        protected override int? showMessage(bool topMost, MessageType messageType, string message, string[] buttons, int default_button = 0)
        {
            System.Drawing.Icon icon;
            switch (messageType)
            {
                case MessageType.INFORM:
                    icon = SystemIcons.Information;
                    break;
                case MessageType.EXCLAIM:
                    icon = SystemIcons.Exclamation;
                    break;
                case MessageType.WARNING:
                    icon = SystemIcons.Warning;
                    break;
                case MessageType.ERROR:
                    icon = SystemIcons.Error;
                    break;
                case MessageType.QUESTION:
                    icon = SystemIcons.Question;
                    break;
                default:
                    throw new Exception("Unknown option: " + messageType);
            }
            // Returns the dialog's result, which callers compare with button indexes, e.g. 0 for
            // the first entry of buttons. default_button picks the preselected one.
            return Cliver.Wpf.Message.ShowDialog(BriraVan.Program.AppName, icon, message, buttons, default_button, null, null, null, topMost);
        }

        public override void ShowProgress(bool bring2Front, BriraVan.Document document, string state)
        {
            ProgressWindow.Show(bring2Front, document, state);
        }

        public override void ShowProgress(BriraVan.Document document, double progress)
        {
            ProgressWindow.Show(document, progress);
        }

        /// <summary>
        /// Opens file in the specified or default editor.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public override bool OpenFileInEditor(string file, bool chooseEditor)
        {
            // With chooseEditor, the Windows Open With dialog is offered first, and an HRESULT of
            // 0 means the file was opened. On failure the user can retry the dialog (button 0) or
            // fall through to the default association below.
            if (chooseEditor)
                for (;;)
                {
                    Cliver.WinApi.Shell32.tagOPENASINFO oi = new Cliver.WinApi.Shell32.tagOPENASINFO();
                    oi.cszFile = file;
                    oi.cszClass = string.Empty;
                    oi.oaifInFlags = Cliver.WinApi.Shell32.tagOPEN_AS_INFO_FLAGS.OAIF_ALLOW_REGISTRATION | Cliver.WinApi.Shell32.tagOPEN_AS_INFO_FLAGS.OAIF_EXEC;
                    var hr = Cliver.WinApi.Shell32.SHOpenWithDialog(IntPtr.Zero, ref oi);
                    if (hr == 0)
                        return true;
                    if (ShowMessage(true, MessageType.EXCLAIM, "Opening " + System.IO.Path.GetFileName(file) + "\r\n\r\n" + new Win32Exception(hr).Message, new string[] { "Choose application", "Use default application" }, 0) != 0)
                        break;
                }
            {
                try
                {
                    // Shell-executes the file so its registered application opens it, with the
                    // file's own folder as the working directory.
                    new System.Diagnostics.Process
                    {
                        StartInfo = new System.Diagnostics.ProcessStartInfo(file)
                        {
                            UseShellExecute = true,
                            WorkingDirectory = System.IO.Path.GetDirectoryName(file)
                        }
                    }.Start();
                    return true;
                }
                catch (Win32Exception e)
                {
                    // Only native error 1155 leads to the choose-application loop. Any other
                    // launch failure propagates to the caller.
                    if (e.NativeErrorCode != 1155)
                        throw e;
                    // Each pass logs and shows the latest error, and Exit returns false. A failed
                    // Open With dialog wraps its HRESULT in a new Win32Exception, so the next pass
                    // shows that message.
                    for (;;)
                    {
                        BriraVan.Log.Write(e);
                        if (ShowMessage(true, MessageType.EXCLAIM, "Opening " + System.IO.Path.GetFileName(file) + "\r\n\r\n" + e.Message, new string[] { "Choose application", "Exit" }, 0) != 0)
                            return false;
                        Cliver.WinApi.Shell32.tagOPENASINFO oi = new Cliver.WinApi.Shell32.tagOPENASINFO();
                        oi.cszFile = file;
                        oi.cszClass = string.Empty;
                        oi.oaifInFlags = Cliver.WinApi.Shell32.tagOPEN_AS_INFO_FLAGS.OAIF_ALLOW_REGISTRATION | Cliver.WinApi.Shell32.tagOPEN_AS_INFO_FLAGS.OAIF_EXEC;
                        var hr = Cliver.WinApi.Shell32.SHOpenWithDialog(IntPtr.Zero, ref oi);
                        if (hr == 0)
                            return true;
                        e = new Win32Exception(hr);
                    }
                }
            }
        }

        public override void GetCheckInParameters(string documentName, ref BriraVan.PlatformApi.CheckInParameters checkInParameters)
        {
            // A ref parameter cannot be captured by a lambda, so the parameters are copied into a
            // local that the dispatcher callback can use.
            var catp = checkInParameters;
            // Runs on ProgressWindow's dispatcher thread, and Invoke blocks until the modal dialog
            // has closed.
            ProgressWindow.This.Dispatcher.Invoke(() => {
                var checkInWindow = new CheckInWindow(documentName, catp) { Topmost = true };
                checkInWindow.ShowDialog();
                checkInWindow.Get(ref catp);
            });
        }

        public override void EditSettings()
        {
            // Invoke waits until the modal settings window closes. When already on the dispatcher
            // thread, it runs the callback directly.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SettingsWindow sw = new SettingsWindow();
                sw.ShowDialog();
            });
        }

        public override string GetEncryptionKeyForComputer()
        {
            // Prefers the first reported motherboard id and falls back to the Windows version
            // string when the list is empty.
            String pid = null;
            var mids = Cliver.Win.SystemInfo.GetMotherboardIds();
            if (mids.Count > 0)
                pid = mids[0];
            else
                pid = Cliver.Win.SystemInfo.GetWindowsVersion();
            return pid;
        }

        protected override void exit()
        {
            // Delegates to Program.Exit, which logs and ends the process with code 0.
            Program.Exit();
        }
    }
}
