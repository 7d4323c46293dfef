/*
 * Presents a fixed-size modal form with three text boxes that back the Domain, UserName and
 * Password properties, so callers can prefill them before ShowDialog. Enter triggers OK through
 * AcceptButton, and each OK press retries the Windows logon with the current text.
 */
using System;
using System.Windows.Forms;

namespace InstallerDB
{
    /// <summary>
    /// Asks for the account the installer runs under. OK logs on with those credentials and
    /// closes only when the logon succeeds, handing the token on in UserToken.
    /// </summary>
    public class LoginFormDialog : Form
    {
        #region Properties

        private readonly TextBox domainBox = new TextBox { Left = 90, Top = 12, Width = 200 };
        private readonly TextBox userNameBox = new TextBox { Left = 90, Top = 40, Width = 200 };
        private readonly TextBox passwordBox = new TextBox { Left = 90, Top = 68, Width = 200, UseSystemPasswordChar = true };
        private readonly Label messageLabel = new Label { Left = 12, Top = 94, Width = 280, Height = 28 };

        public string Domain { get => domainBox.Text; set => domainBox.Text = value; }
        public string UserName { get => userNameBox.Text; set => userNameBox.Text = value; }
        public string Password { get => passwordBox.Text; set => passwordBox.Text = value; }
        /// <summary>
        /// Left as IntPtr.Zero unless a logon succeeds. The caller owns the handle and must close
        /// it with CloseHandle.
        /// </summary>
        public IntPtr UserToken { get; private set; }

        #endregion

        #region CTor

        public LoginFormDialog()
        {
            var okButton = new Button { Text = "OK", Left = 134, Top = 122, Width = 75 };
            // Cancel closes the form through its DialogResult. OK has no DialogResult, so its
            // click handler alone decides whether the dialog closes.
            var cancelButton = new Button { Text = "Cancel", Left = 215, Top = 122, Width = 75, DialogResult = DialogResult.Cancel };
            okButton.Click += OkButton_Click;

            Text = "Database installation account";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(304, 158);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Domain:", Left = 12, Top = 15, Width = 75 }, domainBox,
                new Label { Text = "User name:", Left = 12, Top = 43, Width = 75 }, userNameBox,
                new Label { Text = "Password:", Left = 12, Top = 71, Width = 75 }, passwordBox,
                messageLabel, okButton, cancelButton
            });
        }

        #endregion

        #region Methods

        private void OkButton_Click(object sender, EventArgs e)
        {
            // The password is passed as plain text from the box. A failed attempt leaves UserToken
            // untouched, so pressing OK again simply retries.
            if (Common.LogonUser(UserName, Domain, Password, (int)Common.LOGON_TYPE.LOGON32_LOGON_NETWORK_CLEARTEXT, (int)Common.LOGON_PROVIDER.LOGON32_PROVIDER_DEFAULT, out IntPtr token))
            {
                UserToken = token;
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // The Win32 error code is not read, so the message does not tell a wrong password
                // from other failures.
                messageLabel.Text = "The logon failed. Check the domain, user name and password.";
            }
        }

        #endregion
    }
}
