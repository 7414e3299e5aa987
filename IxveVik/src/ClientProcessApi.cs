/*
 * Forwards a message from a later instance of the application to the first one. It picks the
 * earliest-started other process with the same name and walks the windows of each of its threads.
 * It looks for a window titled SERVER_WINDOW_TEXT and sends it the tab-joined message through
 * WM_COPYDATA. The static command and command_sent fields carry state between Send2ServerProcess
 * and the enumeration callback, so the lock keeps concurrent senders from overwriting each other.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Cliver.WinApi;

namespace IxveVik
{
    public class ClientProcessApi
    {
        public const string SERVER_WINDOW_TEXT = "Server Window";
        static object lock_object = new object();

        static Process get_app_server_process()
        {
            var current_p = Process.GetCurrentProcess();
            // Excludes the current process so an instance never picks itself. Among the others,
            // the one with the smallest StartTime is chosen.
            var ps = Process.GetProcessesByName(current_p.ProcessName).Where(x => x.Id != current_p.Id);
            return ps.FirstOrDefault(x => x.StartTime == ps.Min(y => y.StartTime));
        }

        public static bool Send2ServerProcess(ServerProcessApi.MessageTypes messageType, params string[] args)
        {
            lock (lock_object)
            {
                // The server process returns false here, so it handles its own commands locally.
                if (ServerProcessApi.IAmServerProcess)
                    return false;
                Process app_server_process = get_app_server_process();
                if (app_server_process == null)
                    return false;

                // For example, COMMAND with the argument "x" gives "COMMAND\tx", which
                // ProcessCommand splits on the tab.
                command = messageType + "\t" + String.Join("\t", args);
                command_sent = false;
                foreach (ProcessThread pt in app_server_process.Threads)
                    Cliver.WinApi.User32.EnumThreadWindows((uint)pt.Id, new Cliver.WinApi.User32.EnumProc(enum_thread_wnd_proc), IntPtr.Zero);
                if (!command_sent)
                    throw new Exception("Could not send a command '" + command + "' to the server process!");
                return true;
            }
        }

        static string command = null;
        static bool command_sent = false;
        static bool enum_thread_wnd_proc(IntPtr hwnd, IntPtr lp)
        {
            StringBuilder sb = new StringBuilder(1000);
            User32.GetWindowText(hwnd, sb, sb.Capacity);
            if (sb.ToString() != SERVER_WINDOW_TEXT)
                return true;
            if (send_command(hwnd, command))
            {
                command_sent = true;
                return false;
            }
            return true;
        }

        static bool send_command(IntPtr hWnd, string command)
        {
            byte[] sarr = System.Text.Encoding.Unicode.GetBytes(command + "\0");
            User32.COPYDATASTRUCT cds = new User32.COPYDATASTRUCT();
            cds.dwData = IntPtr.Zero;
            cds.lpData = command;
            // cbData is the size of the UTF-16 string marshalled into lpData, with its terminating
            // null.
            cds.cbData = sarr.Length;
            return User32.SendMessage(hWnd, User32.WM_COPYDATA, IntPtr.Zero, ref cds) == 0;
        }
    }
}
