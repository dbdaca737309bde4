using System;
using System.Drawing;
using System.Windows.Forms;

namespace CID_Info_Provider
{
    /// <summary>
    /// Main window: looks up the package behind a link and lists its details and its store page.
    /// </summary>
    public class MainForm : About_System_Menu
    {
        #region Private Fields

        private readonly TextBox linkTextBox = new TextBox { Dock = DockStyle.Top };
        private readonly Button getInfoButton = new Button { Dock = DockStyle.Top, Text = "Get info" };
        private readonly TextBox infoTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical
        };

        #endregion Private Fields

        #region Constructors

        public MainForm()
        {
            Text = Application.ProductName;
            ClientSize = new Size(640, 320);
            // Docked controls are laid out from the last added, so the link box ends up on top.
            Controls.Add(infoTextBox);
            Controls.Add(getInfoButton);
            Controls.Add(linkTextBox);
            AcceptButton = getInfoButton;
            getInfoButton.Click += GetInfoButton_Click;
        }

        #endregion Constructors

        #region Private Methods

        // Looks up the link's package and its store page; any error is shown and the window stays
        // usable.
        private void GetInfoButton_Click(object sender, EventArgs e)
        {
            try
            {
                Get_PKG_URL_Info.PKG_Information pi = new Get_PKG_URL_Info().GetInfo(linkTextBox.Text);
                Check_WebStore cw = new Check_WebStore();
                string storeLink = cw.GetStoreLink(pi.cid)[0];

                infoTextBox.Text = string.Join(Environment.NewLine,
                    "Title: " + pi.title,
                    "Content ID: " + pi.cid,
                    "Size: " + pi.size + " bytes",
                    "Files and folders: " + pi.FilesAndFolders,
                    "License: " + pi.license,
                    "System version: " + pi.ps3SystemVersion,
                    "Package version: " + pi.packageVersion,
                    "App version: " + pi.appVersion,
                    "Install directory: " + pi.installDirectory,
                    "Link: " + pi.link,
                    "Store page: " + storeLink,
                    "English store: " + (cw.IsEnglish ? "Yes" : "No"));
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion Private Methods
    }
}
