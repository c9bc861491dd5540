/*
 * Shows a modal login dialog for a clock device and leaves the outcome in DialogResult and in the
 * username and password fields. Depending on the constructor, it works through an existing
 * ClockConnection, an existing Dispatcher, or a Dispatcher that a requestComms handler supplies.
 * On load it either starts an automatic login or shows the credentials panel. The login runs as a
 * task whose continuation marshals back to the form to close it, show the credentials panel again,
 * or run the password-change flow. A successful password change starts the login again with the
 * new passwords, and the cancel button stops whichever task is running.
 */
using Comms;
using Snmp;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using ResHelpers;
using static ApplicationBranding;

namespace CommonForms
{
    /// <summary>
    /// Two panels share the window: panelCredentials takes user input, and panelProcess shows
    /// progress and result text. Only one of them is visible at a time.
    /// </summary>
    class frmLogin : Form
    {
        /// <summary>
        /// Either passed in, or filled in from requestComms inside show_logging_in; read back by
        /// the caller through the Dispatcher property.
        /// </summary>
        private Dispatcher dispatcher;
        private ClockConnectionInfo connectionInfo;
        /// <summary>
        /// Set only by the ClockConnection constructor. When it is non-null, login and password
        /// change use it instead of the dispatcher.
        /// </summary>
        private ClockConnection connection;
        /// <summary>
        /// Created only by the ClockConnection constructor, so it is null in the other two modes.
        /// Its token is passed to every connection call, and it is disposed in Dispose.
        /// </summary>
        private System.Threading.CancellationTokenSource cancel;

        /// <summary>
        /// Raised by show_logging_in when no dispatcher was given. A handler hands one back by
        /// setting RequestCommsEventArgs.dispatcher.
        /// </summary>
        public EventHandler<RequestCommsEventArgs> requestComms;

        /// <summary>
        /// Number of passwords the device expects, 1 or more. It comes from connectionInfo and may
        /// be replaced by the value the device reports during a password change. It selects single-
        /// or dual-password layouts and dialogs.
        /// </summary>
        private uint passwordCount;
        /// <summary>
        /// When set before showing, Load fills in fixed default credentials and logs in without
        /// showing the credentials panel.
        /// </summary>
        public Boolean tryAdmin;
        /// <summary>
        /// Asks Load to log in again without new credentials. Load clears it unless a dispatcher or
        /// connection exists and the protocol has a USB bit, and show_login clears it too.
        /// </summary>
        public Boolean tryRelogin;

        //input
        public string username;
        /// <summary>
        /// Read from the form on OK, and replaced with the new values after a successful password
        /// change so the following login uses them.
        /// </summary>
        public string authPass;
        /// <summary>
        /// When only one password is used, this holds the same value as authPass.
        /// </summary>
        public string privPass;

        /// <summary>
        /// True only while a login or password-change task runs. It decides whether the cancel
        /// button cancels that task or closes the form.
        /// </summary>
        private bool cancellable;

        /// <summary>
        /// Marks a login that started without the user entering credentials. If such a login fails,
        /// the credentials panel is shown instead of a failure message.
        /// </summary>
        private bool autoLogin;

        /// <summary>
        /// Only the ClockConnectionInfo constructor leaves this true, which makes show_logging_in
        /// ask requestComms for a dispatcher.
        /// </summary>
        private bool requestDispatcher = true;

        private ResHelper F = new ResHelper("[find]SharedControls", true);

        /// <summary>
        /// Set when the current password was rejected, so the next click on btnLoginOk reopens the
        /// password change instead of the credentials panel.
        /// </summary>
        private bool changePass;

        /// <summary>
        /// Set by the cancel button and checked after each task finishes, so a result that arrives
        /// after cancelling is still treated as cancelled.
        /// </summary>
        private bool cancelled;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panelCredentials;
        private System.Windows.Forms.TableLayoutPanel tlMain;
        private System.Windows.Forms.TextBox tbPriv;
        private System.Windows.Forms.TextBox tbAuth;
        private System.Windows.Forms.Label lblUser;
        private System.Windows.Forms.Label lblAuth;
        private System.Windows.Forms.Label lblPriv;
        private System.Windows.Forms.TextBox tbUser;
        private System.Windows.Forms.Panel panelProcess;
        private System.Windows.Forms.Label lblHeader;
        private System.Windows.Forms.TableLayoutPanel layoutProcess;
        private System.Windows.Forms.TableLayoutPanel layoutProcessBottom;
        private System.Windows.Forms.Label lblLogin;
        private System.Windows.Forms.FlowLayoutPanel layoutCredentialsButtons;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.FlowLayoutPanel layoutProcessButtons;
        private System.Windows.Forms.Button btnLoginCancel;
        private System.Windows.Forms.Button btnLoginOk;

        /// <summary>
        /// Used when there is no dispatcher yet. The dispatcher comes from requestComms when login
        /// starts, and no CancellationTokenSource is created.
        /// </summary>
        public frmLogin(ClockConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
            this.passwordCount = this.connectionInfo.PassCount;
            InitializeComponent();
        }
        
        /// <summary>
        /// Reuses an open connection. It is the only mode with a CancellationTokenSource, which
        /// lets cancel abort connection calls.
        /// </summary>
        public frmLogin(ClockConnection connection)
        {
            this.connection = connection;
            this.connectionInfo = connection.connectionInfo;
            this.passwordCount = this.connectionInfo.PassCount;
            this.requestDispatcher = false;
            this.cancel = new System.Threading.CancellationTokenSource();
            InitializeComponent();
        }

        /// <summary>
        /// Uses an existing dispatcher. Cancelling goes through dispatcher.Cancel, and requestComms
        /// is not raised.
        /// </summary>
        public frmLogin(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            this.requestDispatcher = false;
            this.connectionInfo = dispatcher.ConnectionInfo;
            this.passwordCount = this.connectionInfo.PassCount;
            InitializeComponent();
        }

        public Dispatcher Dispatcher
        {
            get { return dispatcher; }
        }

        /// <summary>
        /// Picks between automatic and manual login before the dialog first appears. Callers must
        /// set tryAdmin and tryRelogin before showing the form, because they are read here.
        /// </summary>
        private void frmLogin_Load(object sender, EventArgs e)
        {

            // Brand colour replaces the colour set in InitializeComponent.
            this.btnOk.BackColor = Branding.ColorBrand;
            this.btnCancel.BackColor = Branding.ColorBrand;
            this.btnLoginCancel.BackColor = Branding.ColorBrand;
            this.btnLoginOk.BackColor = Branding.ColorBrand;

            // Relogin needs an existing dispatcher or connection, and a protocol with the USB or
            // SNMPDesfireUsb bit. Without either, it falls back to other paths.
            if ((dispatcher == null && connection == null) || (connectionInfo.Protocol & (ClockProtocol.USB | ClockProtocol.SNMPDesfireUsb)) == 0)
            {
                tryRelogin = false;
            }
            // Insecure devices log in with null credentials, and this branch takes precedence over
            // tryAdmin and tryRelogin.
            if(connectionInfo.Insecure)
            {
                tryRelogin = false;
                username = null;
                authPass = null;
                privPass = null;
            }
            else
                if (tryAdmin )
            {
                username = "admin";
                authPass = "Password";
                privPass = "Password";
            }
            else if (tryRelogin && dispatcher != null)
            {
                // The dispatcher's stored username is used for relogin; the passwords stay as they
                // are.
                username = dispatcher.Username;
            }
            
            // Any of these skips the credentials panel. For example, tryAdmin makes username
            // non-null, so the login runs at once with autoLogin true.
            if ( connectionInfo.Insecure || username != null || tryRelogin)
            {
                autoLogin = true;
                show_logging_in();
            }
            else
            {
                show_login();
            }
        }

        /// <summary>
        /// Starts a login and shows progress. It runs on the UI thread from each caller (Load,
        /// btnOk_Click, or the Invoke in show_password_change), so the Invoke calls here run
        /// inline. The task continuation decides what comes next.
        /// </summary>
        private void show_logging_in()
        {
            this.panelCredentials.Visible = false;
            this.panelProcess.Visible = true;
            this.btnLoginOk.Visible = false;
            this.btnLoginCancel.Enabled = true;
            this.AcceptButton = null;
            this.CancelButton = this.btnLoginCancel;
            // With no DialogResult, the button does not close the modal form by itself.
            // btnLoginCancel_Click then chooses between cancelling the task and closing.
            this.btnLoginCancel.DialogResult = System.Windows.Forms.DialogResult.None;
            this.lblLogin.Text = F.S("window.login.label.in_progress", "Login in progress..");

            Task<Result> loginTask;
            if(connection != null)
            {
                // A relogin with no username reopens the connection with the credentials it
                // already has, rather than sending new ones.
                if(tryRelogin && username == null)
                {
                    loginTask = connection.ReOpen(true, cancel.Token);
                }
                else
                {
                    loginTask = connection.Login(username, authPass, privPass,cancel.Token);
                }
            }
            else
            {
                // In the ClockConnectionInfo mode, the handler may return a dispatcher. If there
                // is no handler, or it returns none, dispatcher stays null.
                if (requestDispatcher || dispatcher == null)
                {
                    if (requestComms != null)
                    {
                        RequestCommsEventArgs args = new RequestCommsEventArgs(username, connectionInfo, dispatcher);
                        requestComms(this, args);

                        if (args.dispatcher != null)
                        {
                            dispatcher = args.dispatcher;
                        }
                    }
                }
                // With no dispatcher, login cannot start. The cancel button becomes the accept
                // button, and the user can only close the form.
                if (dispatcher == null)
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        this.AcceptButton = this.btnLoginCancel;
                        this.btnLoginCancel.Text = F.S("button.close", "Close");
                        this.lblLogin.Text = F.S("window.login.label.unable_to_connect", "Unable to connect.");
                    }));
                    return;
                }


                loginTask = dispatcher.Login(tryRelogin, username, authPass, privPass);
            }
            // Set before ContinueWith, so a click on cancel during the login cancels the task
            // instead of closing the form.
            cancellable = true;
            // The continuation may run off the UI thread, so every change to the form goes through
            // Invoke.
            loginTask.ContinueWith(x =>
                {
                    cancellable = false;
                    // The cancelled flag also catches a task that ended with another result after
                    // the user pressed cancel.
                    if (x.Result == Result.CANCELLED || this.cancelled)
                    {
                        this.Invoke((MethodInvoker)(() =>
                        {
                            this.lblLogin.Text = F.S("window.login.label.cancelled", "Login Cancelled.");
                            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                            this.Close();
                        }));
                    }
                    else if (x.Result == Result.SUCCESS)
                    {
                        this.Invoke((MethodInvoker)(() =>
                        {
                            this.lblLogin.Text = F.S("window.login.label.success", "Login Successful.");
                            this.DialogResult = System.Windows.Forms.DialogResult.OK;
                            Close();
                        }));
                    }
                    else if (x.Result == Result.PASSWORD_CHANGE)
                    {
                        this.Invoke((MethodInvoker)(() =>
                        {
                            show_password_change();
                        }));
                    }
                    else //cancel autoLogin
                    {
                        // Any other result. Insecure devices can only be closed; an automatic
                        // login falls back to manual entry; a manual login shows OK, which returns
                        // to the credentials panel.
                        this.Invoke((MethodInvoker)(() =>
                        {
                            if (connectionInfo.Insecure)
                            {
                                this.lblLogin.Text = F.S("window.login.label.unable_to_connect", "Unable to connect.");
                                this.btnLoginCancel.Text = F.S("button.close", "Close");
                            }
                            else if (autoLogin)
                            {
                                show_login();
                            }
                            else
                            {
                                this.btnLoginOk.Visible = true;
                                this.AcceptButton = this.btnLoginOk;
                                this.lblLogin.Text = F.S("window.login.label.failed", "Login failed.");
                            }
                        }));
                    }
                });
        }

        /// <summary>
        /// Runs the whole password change on a worker task. It reads the policy and key data, shows
        /// a change dialog, and builds key-change values. It checks the current password locally,
        /// writes the values to the device, and stores the new passwords. The continuation then
        /// logs in again, closes the form, or offers a retry.
        /// </summary>
        private void show_password_change()
        {
            this.panelCredentials.Visible = false;
            this.panelProcess.Visible = true;
            this.btnLoginOk.Visible = false;
            this.AcceptButton = null;
            this.CancelButton = this.btnLoginCancel;
            this.btnLoginCancel.DialogResult = System.Windows.Forms.DialogResult.None;
            this.lblLogin.Text = F.S("window.login.label.password_change_required", "Password change required.");
            cancellable = true;
            Task.Factory.StartNew<Result>(new Func<Result>(() =>
            {
                Form pc;
                //must call get to get the extra details
                SnmpSet values = new SnmpSet();
                values.Set("system.security_policy.password_count", null);
                values.Set("system.security_policy.password.min_length", null);
                values.Set("system.security_policy.password.max_length", null);
                values.Set("system.security_policy.password.n_of_four", null);
                values.Set("system.security_policy.password.cant_contain_username", null);
                values.Set("user.own.auth_method", null);
                values.Set("user.own.new_auth_method", null);
                values.Set("system.engine_id.auth", null);
                DialogResult pRes = DialogResult.No;
                Result res;
                if(connection != null)
                {
                    res = connection.Get(values, cancel.Token).Result;
                }
                else
                {
                    res = dispatcher.Get(values).Result;
                }
                // Added after the Get, so the username reaches the change dialog together with the
                // policy values.
                values.Set("user.own.name", username);
                if (res == Result.CANCELLED || this.cancelled)
                {
                    return Result.CANCELLED;
                }
                else if (res != Result.SUCCESS)
                {
                    return Result.HARDWARE_ERROR;
                }
                AuthenticationMethod oldMethod = (AuthenticationMethod)values["user.own.auth_method"].Int32;
                AuthenticationMethod newMethod = (AuthenticationMethod)values["user.own.new_auth_method"].Int32;
                byte[] engineId = values["system.engine_id.auth"].ByteArray;
                SnmpElement passwordCountValue;
                // A password count reported by the device replaces the one from connectionInfo. If
                // the key is absent, the earlier value stays.
                if (values.TryGetValue("system.security_policy.password_count", out passwordCountValue))
                {
                    passwordCount = passwordCountValue.UInt32;
                }
                if (passwordCount > 1)
                {
                    pc = new frmDualPasswordChange(values, false, true);
                }
                else
                {
                    pc = new frmPasswordChange(values, true, true);
                }
                // Invoke blocks this worker until the modal dialog closes. Cancel is disabled
                // meanwhile, because the dialog has its own way out.
                this.Invoke((MethodInvoker)(() =>
                {
                    btnLoginCancel.Enabled = false;
                    pRes = pc.ShowDialog(this.Parent);
                }));
                pc.Dispose();

                if (pRes != DialogResult.OK)
                {
                    return Result.CANCELLED;
                }

                SnmpSet keyChanges = new SnmpSet();
                // The dialog adds the current and new auth password to values. Keys it did not add
                // are skipped, so no key change is built for them.
                if (values.ContainsKey("password.auth.current"))
                {
                    // The current password is checked locally before anything is sent. A mismatch
                    // returns BAD_VALUE, which lets the user try again.
                    if (dispatcher != null && !dispatcher.CheckPassword(false, values.Get("password.auth.current").String))
                    {

                        return Result.BAD_VALUE;
                    }
                    else if (connection != null && !connection.CheckPassword(false, values.Get("password.auth.current").String))
                    {
                        return Result.BAD_VALUE;
                    }

                    // The current key uses the old authentication method and the new key uses the
                    // new one. Both are tied to the device's engine ID before the change value is
                    // made.
                    byte[] currentPass = ClockConnectionTNC.LocalisePassword(oldMethod, values["password.auth.current"].String, engineId);
                    byte[] newPass = ClockConnectionTNC.LocalisePassword(newMethod, values["password.auth.new"].String, engineId);
                    byte[] change = ClockConnectionTNC.GeneratePasswordChange(false, newMethod, currentPass, newPass);
                    keyChanges.Set("user.own.auth_key_change", change);
                }
                if (values.ContainsKey("password.priv.current"))
                {
                    if (dispatcher != null && !dispatcher.CheckPassword(false, values.Get("password.priv.current").String))
                    {
                        return Result.BAD_VALUE;
                    }
                    else if (connection != null && !connection.CheckPassword(false, values.Get("password.priv.current").String))
                    {
                        return Result.BAD_VALUE;
                    }
                    byte[] currentPass = ClockConnectionTNC.LocalisePassword(oldMethod, values["password.priv.current"].String, engineId);
                    byte[] newPass = ClockConnectionTNC.LocalisePassword(newMethod, values["password.priv.new"].String, engineId);
                    // The first argument is true here, unlike the auth change above, which passes
                    // false.
                    byte[] change = ClockConnectionTNC.GeneratePasswordChange(true, newMethod, currentPass, newPass);
                    keyChanges.Set("user.own.priv_key_change", change);
                }
                // Every expected password must have a key change. For example, with passwordCount
                // 2 and only an auth change, 1 < 2 gives CANCELLED, and nothing is written.
                if (keyChanges.Count < passwordCount)
                {
                    return Result.CANCELLED;
                }

                // Cancel is enabled again because the Set below can be cancelled.
                this.Invoke((MethodInvoker)(() =>
                {
                    btnLoginCancel.Enabled = true;
                }));

                if (dispatcher != null)
                {
                    res = dispatcher.Set(keyChanges).Result;
                }
                else if (connection != null)
                {
                    res = connection.Set(keyChanges, cancel.Token).Result;

                }
                if (res == Result.CANCELLED || this.cancelled)
                {
                    return Result.CANCELLED;
                }
                else if(res == Result.SUCCESS)
                {
                    authPass = values["password.auth.new"].String;
                    // With a single password the privacy password equals the auth password,
                    // matching how btnOk_Click fills privPass.
                    privPass = passwordCount > 1 ? values["password.priv.new"].String : authPass;
                    // Waits one second after a successful write before the continuation starts the
                    // new login.
                    System.Threading.Thread.Sleep(1000);
                    return Result.SUCCESS;
                }
                else 
                  return Result.HARDWARE_ERROR;
            })).ContinueWith(x =>
            {
                cancellable = false;
                this.Invoke((MethodInvoker)(() =>
                {
                    switch (x.Result)
                    {
                        // Logs in again with the stored username and the new passwords.
                        case Result.SUCCESS:
                            show_logging_in();
                            break;
                        case Result.CANCELLED:
                            this.lblLogin.Text = F.S("window.login.label.cancelled", "Login Cancelled.");
                            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                            Close();
                            break;
                        // The form stays open. changePass makes btnLoginOk reopen the password
                        // change instead of returning to the credentials panel.
                        case Result.BAD_VALUE:
                            this.lblLogin.Text = F.S("window.login.label.bad_password", "Current password incorrect.\nClick 'Ok' to try again").Replace("\n", Environment.NewLine);
                            this.changePass = true;
                            this.btnLoginCancel.Enabled = true;
                            this.btnLoginOk.Visible = true;
                            break;
                        default:
                            this.lblLogin.Text = F.S("window.login.label.unable_to_login", "Unable to login.");
                            this.DialogResult = System.Windows.Forms.DialogResult.No;
                            Close();
                            break;
                    }
                }));
            });
        }

        /// <summary>
        /// Shows the credentials panel and clears autoLogin and tryRelogin. After this, a failed
        /// login shows "Login failed." instead of returning here on its own.
        /// </summary>
        private void show_login()
        {
            this.panelProcess.Visible = false;
            this.panelCredentials.Visible = true;
            this.CancelButton = btnCancel;
            // Removes the DialogResult.Cancel set in InitializeComponent, so the click handler
            // closes the form and sets its result.
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.None;
            this.AcceptButton = btnOk;
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.None;
            autoLogin = false;
            tryRelogin = false;

            // For one password, the privacy row is hidden and row 3 is set to height 0. Row 0
            // becomes a 100% row that takes up the freed space.
            if (passwordCount == 1)
            {
                this.lblPriv.Visible = false;
                this.tbPriv.Visible = false;
                this.lblAuth.Text = F.S("window.login.label.password", "Password");
                //maybe we should not do this but put it inside my own layout
                this.tlMain.RowStyles[0].SizeType = SizeType.Percent;
                this.tlMain.RowStyles[0].Height = 100;
                this.tlMain.RowStyles[3].Height = 0;
            }

            lblHeader.Text = F.S("window.login.header_prefix.login", "Login") + ": " + connectionInfo.Model + ": " + connectionInfo.Name;
            // Password boxes are cleared each time the panel appears, while the username is kept.
            this.tbAuth.Text = "";
            this.tbPriv.Text = "";

            // Focus goes to the first empty field, so a remembered username leads straight to the
            // password.
            if (tbUser.Text.Length == 0)
            {
                this.tbUser.Select();
            }
            else
            {
                this.tbAuth.Select();
            }
        }

        private void btnLoginOk_Click(object sender, EventArgs e)
        {
            if (changePass)
            {
                changePass = false;
                show_password_change();
            }
            else
            {
                show_login();
            }
        }

        /// <summary>
        /// While a task runs and a cancel route exists, this only signals cancellation, and the
        /// task's continuation closes the form. Otherwise it closes the form at once with Cancel.
        /// </summary>
        private void btnLoginCancel_Click(object sender, EventArgs e)
        {
            if (cancellable && (dispatcher != null || cancel != null))
            {
                this.cancelled = true;
                if(cancel != null)
                {
                    cancel.Cancel();
                }
                if(dispatcher != null)
                {
                    dispatcher.Cancel();
                }
            }
            else
            {
                this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
            }
            
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// When the privacy box is hidden (single password), privPass copies authPass.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            username = this.tbUser.Text;
            authPass = tbAuth.Text;
            privPass = tbPriv.Visible ? tbPriv.Text : authPass;
            show_logging_in();
        }

        /// <summary>
        /// Also disposes the CancellationTokenSource, which exists only in the ClockConnection
        /// mode.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            if (disposing && (cancel != null))
                cancel.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout. It stacks the credentials and process panels in the same window,
        /// and show_login and show_logging_in toggle them. The button colours and DialogResults set
        /// here are replaced at load and when a panel is shown.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmLogin));
            this.panelCredentials = new System.Windows.Forms.Panel();
            this.tlMain = new System.Windows.Forms.TableLayoutPanel();
            this.tbPriv = new System.Windows.Forms.TextBox();
            this.tbAuth = new System.Windows.Forms.TextBox();
            this.lblUser = new System.Windows.Forms.Label();
            this.lblAuth = new System.Windows.Forms.Label();
            this.lblPriv = new System.Windows.Forms.Label();
            this.tbUser = new System.Windows.Forms.TextBox();
            this.lblHeader = new System.Windows.Forms.Label();
            this.layoutCredentialsButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.panelProcess = new System.Windows.Forms.Panel();
            this.layoutProcess = new System.Windows.Forms.TableLayoutPanel();
            this.layoutProcessBottom = new System.Windows.Forms.TableLayoutPanel();
            this.layoutProcessButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnLoginCancel = new System.Windows.Forms.Button();
            this.btnLoginOk = new System.Windows.Forms.Button();
            this.lblLogin = new System.Windows.Forms.Label();
            this.panelCredentials.SuspendLayout();
            this.tlMain.SuspendLayout();
            this.layoutCredentialsButtons.SuspendLayout();
            this.panelProcess.SuspendLayout();
            this.layoutProcess.SuspendLayout();
            this.layoutProcessBottom.SuspendLayout();
            this.layoutProcessButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelCredentials
            // 
            resources.ApplyResources(this.panelCredentials, "panelCredentials");
            this.panelCredentials.Controls.Add(this.tlMain);
            this.panelCredentials.Name = "panelCredentials";
            // 
            // tlMain
            // 
            resources.ApplyResources(this.tlMain, "tlMain");
            this.tlMain.BackColor = System.Drawing.SystemColors.Window;
            this.tlMain.Controls.Add(this.tbPriv, 1, 3);
            this.tlMain.Controls.Add(this.tbAuth, 1, 2);
            this.tlMain.Controls.Add(this.lblUser, 0, 1);
            this.tlMain.Controls.Add(this.lblAuth, 0, 2);
            this.tlMain.Controls.Add(this.lblPriv, 0, 3);
            this.tlMain.Controls.Add(this.tbUser, 1, 1);
            this.tlMain.Controls.Add(this.lblHeader, 0, 0);
            this.tlMain.Controls.Add(this.layoutCredentialsButtons, 1, 4);
            this.tlMain.Name = "tlMain";
            // 
            // tbPriv
            // 
            resources.ApplyResources(this.tbPriv, "tbPriv");
            this.tbPriv.Name = "tbPriv";
            this.tbPriv.UseSystemPasswordChar = true;
            // 
            // tbAuth
            // 
            resources.ApplyResources(this.tbAuth, "tbAuth");
            this.tbAuth.Name = "tbAuth";
            this.tbAuth.UseSystemPasswordChar = true;
            // 
            // lblUser
            // 
            resources.ApplyResources(this.lblUser, "lblUser");
            this.lblUser.Name = "lblUser";
            // 
            // lblAuth
            // 
            resources.ApplyResources(this.lblAuth, "lblAuth");
            this.lblAuth.Name = "lblAuth";
            // 
            // lblPriv
            // 
            resources.ApplyResources(this.lblPriv, "lblPriv");
            this.lblPriv.Name = "lblPriv";
            // 
            // tbUser
            // 
            resources.ApplyResources(this.tbUser, "tbUser");
            this.tbUser.Name = "tbUser";
            // 
            // lblHeader
            // 
            resources.ApplyResources(this.lblHeader, "lblHeader");
            this.tlMain.SetColumnSpan(this.lblHeader, 2);
            this.lblHeader.Name = "lblHeader";
            // 
            // layoutCredentialsButtons
            // 
            resources.ApplyResources(this.layoutCredentialsButtons, "layoutCredentialsButtons");
            this.layoutCredentialsButtons.Controls.Add(this.btnCancel);
            this.layoutCredentialsButtons.Controls.Add(this.btnOk);
            this.layoutCredentialsButtons.Name = "layoutCredentialsButtons";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(85)))), ((int)(((byte)(104)))));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.ForeColor = System.Drawing.Color.White;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOk
            // 
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(85)))), ((int)(((byte)(104)))));
            this.btnOk.ForeColor = System.Drawing.Color.White;
            this.btnOk.Name = "btnOk";
            this.btnOk.UseVisualStyleBackColor = false;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // panelProcess
            // 
            resources.ApplyResources(this.panelProcess, "panelProcess");
            this.panelProcess.Controls.Add(this.layoutProcess);
            this.panelProcess.Name = "panelProcess";
            // 
            // layoutProcess
            // 
            resources.ApplyResources(this.layoutProcess, "layoutProcess");
            this.layoutProcess.BackColor = System.Drawing.SystemColors.Window;
            this.layoutProcess.Controls.Add(this.layoutProcessBottom, 0, 1);
            this.layoutProcess.Controls.Add(this.lblLogin, 0, 0);
            this.layoutProcess.Name = "layoutProcess";
            // 
            // layoutProcessBottom
            // 
            resources.ApplyResources(this.layoutProcessBottom, "layoutProcessBottom");
            this.layoutProcessBottom.BackColor = System.Drawing.SystemColors.Window;
            this.layoutProcessBottom.Controls.Add(this.layoutProcessButtons, 1, 0);
            this.layoutProcessBottom.Name = "layoutProcessBottom";
            // 
            // layoutProcessButtons
            // 
            resources.ApplyResources(this.layoutProcessButtons, "layoutProcessButtons");
            this.layoutProcessButtons.Controls.Add(this.btnLoginCancel);
            this.layoutProcessButtons.Controls.Add(this.btnLoginOk);
            this.layoutProcessButtons.Name = "layoutProcessButtons";
            // 
            // btnLoginCancel
            // 
            resources.ApplyResources(this.btnLoginCancel, "btnLoginCancel");
            this.btnLoginCancel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(85)))), ((int)(((byte)(104)))));
            this.btnLoginCancel.ForeColor = System.Drawing.Color.White;
            this.btnLoginCancel.Name = "btnLoginCancel";
            this.btnLoginCancel.UseVisualStyleBackColor = false;
            this.btnLoginCancel.Click += new System.EventHandler(this.btnLoginCancel_Click);
            // 
            // btnLoginOk
            // 
            resources.ApplyResources(this.btnLoginOk, "btnLoginOk");
            this.btnLoginOk.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(85)))), ((int)(((byte)(104)))));
            this.btnLoginOk.ForeColor = System.Drawing.Color.White;
            this.btnLoginOk.Name = "btnLoginOk";
            this.btnLoginOk.UseVisualStyleBackColor = false;
            this.btnLoginOk.Click += new System.EventHandler(this.btnLoginOk_Click);
            // 
            // lblLogin
            // 
            resources.ApplyResources(this.lblLogin, "lblLogin");
            this.lblLogin.Name = "lblLogin";
            // 
            // frmLogin
            // 
            this.AcceptButton = this.btnOk;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.btnCancel;
            this.ControlBox = false;
            this.Controls.Add(this.panelCredentials);
            this.Controls.Add(this.panelProcess);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmLogin";
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.frmLogin_Load);
            this.panelCredentials.ResumeLayout(false);
            this.tlMain.ResumeLayout(false);
            this.tlMain.PerformLayout();
            this.layoutCredentialsButtons.ResumeLayout(false);
            this.panelProcess.ResumeLayout(false);
            this.layoutProcess.ResumeLayout(false);
            this.layoutProcess.PerformLayout();
            this.layoutProcessBottom.ResumeLayout(false);
            this.layoutProcessButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Carries the login target to requestComms handlers. A handler answers by setting dispatcher,
    /// and show_logging_in keeps only a non-null value.
    /// </summary>
    class RequestCommsEventArgs : EventArgs
    {
        public string username;
        public ClockConnectionInfo info;
        public RequestCommsEventArgs(string username, ClockConnectionInfo info, Dispatcher dispatcher)
        {
            this.username = username;
            this.dispatcher = dispatcher;
            this.info = info;
        }

        /// <summary>
        /// Starts as the form's current dispatcher, which is null in the ClockConnectionInfo mode.
        /// </summary>
        public Dispatcher dispatcher { get; set; }
    }
}
