/*
 * Hidden window that lets other instances reach this process. Its title is the text
 * ClientProcessApi searches for, and a hook on its native window passes each WM_COPYDATA string to
 * ServerProcessApi.ProcessCommand. Started creates or closes the single instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Cliver.WinApi;
using System.Runtime.InteropServices;

namespace IxveVik
{
    /// <summary>
    /// Interaction logic for ServerProcessApiWindow.xaml
    /// </summary>
    public partial class ServerProcessApiWindow : Window
    {
        public ServerProcessApiWindow()
        {
            InitializeComponent();
            Title = ClientProcessApi.SERVER_WINDOW_TEXT;
            // The hook needs the native handle, so it is attached on Loaded.
            Loaded += (e, x) => { HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc); };
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Placed off-screen so the brief Show in Started is not visible.
            Left = -Width;
            Top = -Height;
        }

        static ServerProcessApiWindow sf;

        public static bool Started
        {
            get
            {
                return sf != null;
            }
            set
            {
                if (value)
                {
                    if (sf == null)
                    {
                        sf = new ServerProcessApiWindow();
                        // Show creates the native window that other processes find by title, and
                        // Hide then keeps it out of sight.
                        sf.Show();
                        sf.Hide();
                    }
                }
                else
                {
                    if (sf != null)
                    {
                        sf.Close();
                        sf = null;
                    }
                }
            }
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case User32.WM_COPYDATA:
                    try
                    {
                        // Failures are logged rather than thrown into the message loop. The
                        // message is always marked handled and 0 is returned, which the sender
                        // reads as success.
                        ServerProcessApi.ProcessCommand(((User32.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(User32.COPYDATASTRUCT))).lpData);
                    }
                    catch (Exception e)
                    {
                        BriraVan.Log.Write(e);
                    }
                    handled = true;
                    break;
                default:
                    break;
            }
            return IntPtr.Zero;
        }
    }
}
