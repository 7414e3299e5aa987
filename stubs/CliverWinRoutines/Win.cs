// Stand-in for the outside Cliver Windows routines library: Cliver.Message, Cliver.Win.LogMessage,
// AssemblyRoutines and SystemInfo, with only the members that the program calls.
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cliver
{
    public static class Message
    {
        /// <summary>
        /// Whether a dialog shown without its own choice stays on top.
        /// </summary>
        public static bool TopMost = false;
    }
}

namespace Cliver.Win
{
    public static class LogMessage
    {
        /// <summary>
        /// When true, dialogs are not shown: they answer with their default button.
        /// </summary>
        public static bool DisableStumblingDialogs = false;
    }

    public static class AssemblyRoutines
    {
        /// <summary>
        /// The icon of the program's executable.
        /// </summary>
        public static ImageSource GetAppIconImageSource()
        {
            using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location))
                return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }

    public static class SystemInfo
    {
        public static List<string> GetMotherboardIds()
        {
            List<string> ids = new List<string>();
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                foreach (ManagementObject o in s.Get())
                {
                    string id = (string)o["SerialNumber"];
                    if (!string.IsNullOrWhiteSpace(id))
                        ids.Add(id.Trim());
                }
            return ids;
        }

        public static string GetWindowsVersion()
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem"))
                foreach (ManagementObject o in s.Get())
                    return o["Caption"] + " " + o["Version"];
            return System.Environment.OSVersion.VersionString;
        }
    }
}
