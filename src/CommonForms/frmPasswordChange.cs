/*
 * Shows a modal dialog that collects a current and a new password, optionally asks for the new one
 * twice, and checks it against policy values held in an SnmpSet. If the check passes, it writes
 * the entered texts back into that same set. The public constructor calls InitializeComponent,
 * AddField and AddButtons in that order, because AddField appends rows to the table that
 * InitializeComponent creates and AddButtons places the button row after them. OK calls the
 * virtual Store: an error string is shown in red and keeps the dialog open, while null closes it
 * with DialogResult.OK. The dual form uses the protected constructor to build its own fields and
 * overrides Store to check and write two pairs.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Snmp;
using static ApplicationBranding;

namespace CommonForms
{
    // Asks for the current and the new password (frmLogin, when the clock requires a new one), checks the new one
    // against the system.security_policy.* values in the set and writes password.auth.current/new into the set.
    // confirm: ask for the new password twice.
    class frmPasswordChange : Form
    {
        /// <summary>
        /// The set shared with the caller: policy values and the user name are read from it, and
        /// the passwords are written into it.
        /// </summary>
        protected SnmpSet values;
        protected bool checkPolicy;
        protected TableLayoutPanel table;
        protected Label lblMessage;
        protected Button btnOk;
        protected Button btnCancel;
        private TextBox tbCurrent;
        private TextBox tbNew;
        private TextBox tbConfirm;

        public frmPasswordChange(SnmpSet values, bool confirm, bool checkPolicy)
        {
            this.values = values;
            this.checkPolicy = checkPolicy;
            InitializeComponent("Change password");
            tbCurrent = AddField("Current password");
            tbNew = AddField("New password");
            if (confirm)
                tbConfirm = AddField("Confirm new password");
            AddButtons();
        }

        /// <summary>
        /// Sets only the shared fields without building any controls, so a derived class must call
        /// InitializeComponent, AddField and AddButtons itself before the form is shown.
        /// </summary>
        protected frmPasswordChange(SnmpSet values, bool checkPolicy)
        {
            this.values = values;
            this.checkPolicy = checkPolicy;
        }

        // The first rule of the security policy in the set that the password breaks, or null.
        public static string PolicyError(SnmpSet values, string password)
        {
            // A missing or error policy value reads as 0, which turns that rule off: a minimum of
            // 0 accepts any length, a maximum of 0 means no upper limit, and 0 required kinds
            // always passes.
            uint min = PolicyValue(values, "system.security_policy.password.min_length");
            uint max = PolicyValue(values, "system.security_policy.password.max_length");
            uint kinds = PolicyValue(values, "system.security_policy.password.n_of_four");
            // Only the value 1 enables this rule; 2 and a missing value (0) leave it off.
            bool noName = PolicyValue(values, "system.security_policy.password.cant_contain_username") == 1;
            if (password.Length < min)
                return String.Format("The new password must have at least {0} characters.", min);
            if (max > 0 && password.Length > max)
                return String.Format("The new password must have at most {0} characters.", max);
            // Counts how many of four character classes occur at least once, giving 0 to 4; for
            // example "abc12!" has lower case, digits and other characters, so found is 3 and a
            // policy asking for 4 rejects it.
            int found = (password.Any(char.IsLower) ? 1 : 0) + (password.Any(char.IsUpper) ? 1 : 0) +
                (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            if (found < kinds)
                return String.Format("The new password must contain {0} of: lower case letters, upper case letters, digits, other characters.", kinds);
            SnmpElement name = values.Get("user.own.name");
            // The user name is searched for anywhere in the password, ignoring case, so with the
            // name "Admin" the password "xADMINx1" is rejected; an absent or empty name skips this
            // rule.
            if (noName && name != null && !String.IsNullOrEmpty(name.String) &&
                password.IndexOf(name.String, StringComparison.OrdinalIgnoreCase) >= 0)
                return "The new password must not contain the user name.";
            return null;
        }

        private static uint PolicyValue(SnmpSet values, string key)
        {
            SnmpElement e = values.Get(key);
            // Error elements count as absent, so a policy object the clock could not supply
            // enforces nothing.
            if (e != null && !e.IsError)
                return e.UInt32; // a boolean reads as 1 (true) or 2 (false)
            return 0;
        }

        // Checks one new password (and its confirmation); shows and returns the problem, or null.
        protected string Check(string name, TextBox tbNew, TextBox tbConfirm)
        {
            string error = null;
            // The match test comes before the policy, so mismatched fields report only the
            // mismatch; without a confirmation box only the policy is checked. The caller passes
            // the name with its trailing space, so "authentication " gives "The new authentication
            // passwords do not match."
            if (tbConfirm != null && tbNew.Text != tbConfirm.Text)
                error = String.Format("The new {0}passwords do not match.", name);
            else if (checkPolicy)
                error = PolicyError(values, tbNew.Text);
            return error;
        }

        protected virtual string Store()
        {
            string error = Check("", tbNew, tbConfirm);
            if (error == null)
            {
                // The current password is written unchecked; only the new one goes through Check.
                // Nothing is written when there is an error, so a rejected attempt leaves the set
                // as it was.
                values.Set("password.auth.current", tbCurrent.Text);
                values.Set("password.auth.new", tbNew.Text);
            }
            return error;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            string error = Store();
            if (error != null)
            {
                // The error replaces the initial prompt in the message label and the dialog stays
                // open so the user can correct the fields.
                lblMessage.ForeColor = Color.Firebrick;
                lblMessage.Text = error;
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Builds the two-column table with the message label spanning row 0; AddField and
        /// AddButtons add the later rows. ControlBox is off, so there is no title-bar close button,
        /// and Escape triggers Cancel through CancelButton.
        /// </summary>
        protected void InitializeComponent(string title)
        {
            table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(10), BackColor = SystemColors.Window };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            lblMessage = new Label { Dock = DockStyle.Fill, Height = 44, Text = "A new password is required." };
            table.Controls.Add(lblMessage, 0, 0);
            table.SetColumnSpan(lblMessage, 2);
            Text = title;
            ClientSize = new Size(440, 110);
            BackColor = SystemColors.Window;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(table);
        }

        protected TextBox AddField(string label)
        {
            var tb = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, UseSystemPasswordChar = true, Name = label };
            // RowCount is post-incremented, so the first field lands in row 1 below the message
            // and each call adds one row; the form also grows by 28 pixels per field from its base
            // height of 110.
            int row = table.RowCount++;
            table.Controls.Add(new Label { Text = label, Anchor = AnchorStyles.Left, AutoSize = true }, 0, row);
            table.Controls.Add(tb, 1, row);
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + 28);
            return tb;
        }

        protected void AddButtons()
        {
            btnOk = new Button { Text = "OK", Size = new Size(90, 30), BackColor = Branding.ColorBrand, ForeColor = Color.White, UseVisualStyleBackColor = false };
            // Cancel needs no handler: its DialogResult closes the modal dialog with Cancel, and
            // the set is left untouched.
            btnCancel = new Button { Text = "Cancel", Size = new Size(90, 30), DialogResult = DialogResult.Cancel, BackColor = Branding.ColorBrand,
                ForeColor = Color.White, UseVisualStyleBackColor = false };
            btnOk.Click += btnOk_Click;
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Height = 40 };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOk);
            // Added after all the fields, so the buttons form the last row and span both columns.
            table.Controls.Add(buttons, 0, table.RowCount++);
            table.SetColumnSpan(buttons, 2);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }

    // The same for a user with two passwords: the authentication pair and the privacy pair
    // (password.auth.current/new and password.priv.current/new).
    class frmDualPasswordChange : frmPasswordChange
    {
        private TextBox tbAuthCurrent, tbAuthNew, tbAuthConfirm, tbPrivCurrent, tbPrivNew, tbPrivConfirm;

        public frmDualPasswordChange(SnmpSet values, bool confirm, bool checkPolicy)
            : base(values, checkPolicy)
        {
            InitializeComponent("Change passwords");
            tbAuthCurrent = AddField("Current authentication password");
            tbAuthNew = AddField("New authentication password");
            if (confirm)
                tbAuthConfirm = AddField("Confirm authentication password");
            tbPrivCurrent = AddField("Current privacy password");
            tbPrivNew = AddField("New privacy password");
            if (confirm)
                tbPrivConfirm = AddField("Confirm privacy password");
            AddButtons();
        }

        protected override string Store()
        {
            // The authentication pair is checked first and the privacy pair only when the first
            // passes, so at most one error is shown; nothing is written unless both pass.
            string error = Check("authentication ", tbAuthNew, tbAuthConfirm) ?? Check("privacy ", tbPrivNew, tbPrivConfirm);
            if (error == null)
            {
                values.Set("password.auth.current", tbAuthCurrent.Text);
                values.Set("password.auth.new", tbAuthNew.Text);
                values.Set("password.priv.current", tbPrivCurrent.Text);
                values.Set("password.priv.new", tbPrivNew.Text);
            }
            return error;
        }
    }
}
