using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CID_Info_Provider
{
    /// <summary>
    /// Form base that adds About and update entries to the window's system menu; forms that derive
    /// from it get both items without extra code.
    /// </summary>
    public class About_System_Menu : Form
    {
        #region Constants

        /// <summary>
        /// Flag values and the message number are passed straight to the Win32 menu calls and must
        /// match User32's definitions.
        /// </summary>
        private const int MF_SEPARATOR = 0x800;
        private const int MF_STRING = 0x0;
        private const int SYSMENU_ABOUT_ID = 0x1;
        private const int SYSMENU_UPDATE_ID = 0x2;
        private const int WM_SYSCOMMAND = 0x112;

        #endregion Constants

        #region DLL Imports

        // Import AppendMenu Win32 API and create a
        // managed wrapper.
        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        // Import GetSystemMenu Win32 API and create a
        // managed wrapper.
        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        #endregion DLL Imports

        #region Protected Methods

        // Handles form's handle creation.
        protected override void OnHandleCreated(EventArgs e)
        {
            // The base call must come first so the native handle exists before the system menu is
            // fetched from it.
            base.OnHandleCreated(e);

            // Get a handle for a copy of this form's system (Control) menu.
            IntPtr hSysMenu = GetSystemMenu(Handle, false);

            // Add a separator.
            AppendMenu(hSysMenu, MF_SEPARATOR, 0, string.Empty);

            // Add the About and Update menu items.
            AppendMenu(hSysMenu, MF_STRING, SYSMENU_ABOUT_ID, "&About...");
            // These IDs are tested in WndProc, so they must stay distinct from each other and from
            // the system command values Windows itself sends.
            AppendMenu(hSysMenu, MF_STRING, SYSMENU_UPDATE_ID, "Check for &updates");
        }

        // Intercepts the window controls.
        protected override void WndProc(ref Message m)
        {
            // The base runs first so normal system commands such as move and close still work; the
            // custom IDs only add behavior after it.
            base.WndProc(ref m);

            // If the user clicked any of the two items...
            if (m.Msg == WM_SYSCOMMAND)
            {
                // WParam is pointer sized, so it goes through long before the unchecked cast to
                // int to avoid an overflow on 64-bit processes.
                int menuItemId = unchecked((int)(long)m.WParam);

                // And the user clicked the 'About' item...
                if (menuItemId == SYSMENU_ABOUT_ID)

                    // Show a message box containing the application's name and version number.
                    _ = MessageBox.Show(string.Format("{0} by {1}\nVersion: {2}\n",
                        Application.ProductName, Application.CompanyName, Application.ProductVersion),
                        string.Format("About {0}", Application.ProductName), MessageBoxButtons.OK, MessageBoxIcon.Information);

                // And the user clicked the 'Check for updates' item...
                else if (menuItemId == SYSMENU_UPDATE_ID)

                    if (File.Exists("Updater.exe"))
                    {
                        // Get this application's name and version number.
                        AssemblyName asmName = Assembly.GetExecutingAssembly().GetName();

                        // Launch the Updater app with this app's name and version as arguments.
                        _ = Process.Start("Updater.exe", string.Format("\"{0}\" \"{1}\" \"{2}\"", asmName.Name,
                            asmName.Version, Assembly.GetEntryAssembly()?.Location));
                    }
            }
        }

        #endregion Protected Methods
    }
}
