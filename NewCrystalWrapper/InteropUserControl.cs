/*
 * Wraps a Crystal Reports viewer in a Windows Forms user control that COM hosts can register and
 * use as an ActiveX control. A host calls AddParameter once per report parameter and then
 * LoadReport, which loads a report file, points each of its tables at one SQL Server connection,
 * shows it in the viewer and applies the collected parameters. The parameters dictionary is the
 * only state shared between those two calls, and nothing empties it, so every load applies all
 * parameters added so far. Clicks, focus and validation are forwarded to the host through the COM
 * interfaces and WndProc, and a report that is replaced or disposed is closed.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Windows.Forms;

namespace NewCrystalWrapper
{
    /// <summary>
    /// The class, interface and event GUIDs are ClassId, InterfaceId and EventsId below; changing
    /// any one breaks registered hosts that bind to the old identifiers.
    /// </summary>
    [Guid(InteropUserControl.ClassId)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces("NewCrystalWrapper.InteropUserControl+__InteropUserControl")]
    [DesignerGenerated]
    [ComClass(InteropUserControl.ClassId, InteropUserControl.InterfaceId, InteropUserControl.EventsId)]
    public class InteropUserControl : UserControl, InteropUserControl._InteropUserControl
    {
        /// <summary>
        /// Dispatch interface that COM hosts call; they bind members by the DispId numbers, so
        /// renumbering a member breaks hosts built against the current ones.
        /// </summary>
        [Guid(InterfaceId)]
        [ComVisible(true)]
        public interface _InteropUserControl
        {
            [DispId(1)]
            bool Visible { get; set; }

            [DispId(2)]
            bool Enabled { get; set; }

            [DispId(3)]
            int ForegroundColor { get; set; }

            [DispId(4)]
            int BackgroundColor { get; set; }

            [DispId(5)]
            Image BackgroundImage { get; set; }

            [DispId(6)]
            void Refresh();

            [DispId(7)]
            void AddParameter(string name, object value);

            [DispId(8)]
            void LoadReport(string reportLocation, string database, string server, bool useWinAuth, string user, string password);
        }


        /// <summary>
        /// Parameterless delegates, because the COM event interface below passes no sender or event
        /// arguments to the host.
        /// </summary>
        public delegate void ClickEventHandler();

        public delegate void DblClickEventHandler();

        /// <summary>
        /// Source interface for events raised to the host; each DispId must match the event of the
        /// same name declared later in the class.
        /// </summary>
        [Guid(EventsId)]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        [ComVisible(true)]
        public interface __InteropUserControl
        {
            [DispId(1)]
            void Click();

            [DispId(2)]
            void DblClick();
        }

        private IContainer components;
        [AccessedThroughProperty("CrystalReportViewer1")]
        private CrystalReportViewer _CrystalReportViewer1;

        public InteropUserControl()
            : base()
        {
            // Handlers are attached before InitializeComponent so that ControlAdded fires for the
            // viewer that InitializeComponent adds, and the viewer gets the validation wiring.
            base.Click += InteropUserControl_Click;
            DoubleClick += InteropUserControl_DoubleClick;
            LostFocus += UserControl_LostFocus;
            ControlAdded += InteropUserControl_ControlAdded;
            // Created before anything can call AddParameter; a null dictionary would make
            // AddParameter and LoadReport throw.
            parameters = new Dictionary<string, object>();
            InitializeComponent();
            // Called directly in the constructor rather than waiting for a window handle to be
            // created.
            OnCreateControl();
        }

        [DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            // On disposal, the report the viewer currently shows is closed; CloseReport ignores a
            // source that is not a ReportDocument, including null.
            if (disposing)
            {
                CloseReport(CrystalReportViewer1.ReportSource);
            }
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            this.CrystalReportViewer1 = new CrystalReportViewer();
            this.SuspendLayout();
            // 
            // CrystalReportViewer1
            // 
            this.CrystalReportViewer1.ActiveViewIndex = -1;
            this.CrystalReportViewer1.BorderStyle = BorderStyle.FixedSingle;
            this.CrystalReportViewer1.Cursor = Cursors.Default;
            this.CrystalReportViewer1.Dock = DockStyle.Fill;
            this.CrystalReportViewer1.Location = new Point(0, 0);
            this.CrystalReportViewer1.Name = "CrystalReportViewer1";
            this.CrystalReportViewer1.Size = new Size(430, 295);
            this.CrystalReportViewer1.TabIndex = 0;
            // 
            // InteropUserControl
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.CrystalReportViewer1);
            this.Name = "InteropUserControl";
            this.Size = new Size(430, 295);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Viewer that fills the control; LoadReport replaces its ReportSource and parameter list
        /// on each call.
        /// </summary>
        internal virtual CrystalReportViewer CrystalReportViewer1
        {
            get { return _CrystalReportViewer1; }
            // The setter locks on this instance while the field is assigned.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _CrystalReportViewer1 = value; }
        }

        public const string ClassId = "64d73d3b-879d-4ccf-98b6-5734ef605c00";
        public const string InterfaceId = "aa26fd94-57c0-4531-b4da-198cc176b908";
        public const string EventsId = "278b67cb-705c-41c8-b247-0e1d033b3a0d";

        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComRegisterFunction]
        private static void Register(Type t)
        {
            // Runs when the assembly is registered for COM and hands the type to the registration
            // helper; Unregister is its counterpart at unregistration.
            ComRegistration.RegisterControl(t);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComUnregisterFunction]
        private static void Unregister(Type t)
        {
            ComRegistration.UnregisterControl(t);
        }

        /// <summary>
        /// Hides the inherited Click so the host receives a COM event without arguments; the
        /// constructor routes the base Click and DoubleClick events here.
        /// </summary>
        public new event ClickEventHandler Click;
        public event DblClickEventHandler DblClick;

        private void InteropUserControl_Click(object sender, EventArgs e)
        {
            // Raised only if the host has subscribed; with no subscriber the click is dropped.
            Click?.Invoke();
        }

        private void InteropUserControl_DoubleClick(object sender, EventArgs e)
        {
            DblClick?.Invoke();
        }

        /// <summary>
        /// Visible and Enabled are redeclared only so they implement the COM interface; both pass
        /// straight through to the base control.
        /// </summary>
        public new bool Visible
        {
            get
            {
                return base.Visible;
            }

            set
            {
                base.Visible = value;
            }
        }

        public new bool Enabled
        {
            get
            {
                return base.Enabled;
            }

            set
            {
                base.Enabled = value;
            }
        }

        /// <summary>
        /// Hosts exchange colors as integers; the helper maps them to and from ForeColor, and
        /// BackgroundColor does the same for BackColor.
        /// </summary>
        public int ForegroundColor
        {
            get
            {
                return ActiveXControlHelpers.GetOleColorFromColor(this.ForeColor);
            }

            set
            {
                this.ForeColor = ActiveXControlHelpers.GetColorFromOleColor(value);
            }
        }

        public int BackgroundColor
        {
            get
            {
                return ActiveXControlHelpers.GetOleColorFromColor(this.BackColor);
            }

            set
            {
                this.BackColor = ActiveXControlHelpers.GetColorFromOleColor(value);
            }
        }

        public override Image BackgroundImage
        {
            get
            {
                // Always reports no image, whatever was set.
                return null;
            }

            set
            {
                // A non-null image only triggers an information message box; the base image is
                // cleared in every case, so no image is ever kept.
                if (value != null)
                {
                    Interaction.MsgBox("Setting the background image of an Interop UserControl is not supported, please use a PictureBox instead.", MsgBoxStyle.Information);
                }

                base.BackgroundImage = null;
            }
        }

        public override void Refresh()
        {
            base.Refresh();
        }

        /// <summary>
        /// Focus loss is handed to the helper so the ActiveX host's focus handling stays in step
        /// with the control.
        /// </summary>
        private void UserControl_LostFocus(object sender, EventArgs e)
        {
            ActiveXControlHelpers.HandleFocus(this);
        }

        /// <summary>
        /// Parameter values keyed by name, filled by AddParameter and read by every later
        /// LoadReport.
        /// </summary>
        private Dictionary<string, object> parameters;

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref Message m)
        {
            // WM_SETFOCUS: raise Enter, because the host may give focus without the usual Windows
            // Forms Enter sequence.
            if (m.Msg == 0x7)
            {
                OnEnter(new EventArgs());
            }
            else if (m.Msg == 0x210 && ((m.WParam.ToInt32() == 0x201 || m.WParam.ToInt32() == 0x204) && !ContainsFocus))
            {
                // WM_PARENTNOTIFY for a left or right mouse-button press on a child while focus is
                // outside this control: raise Enter before the child takes focus.
                OnEnter(new EventArgs());
            }
            else if ((m.Msg == 0x2) && !IsDisposed && !Disposing)
            {
                // WM_DESTROY: dispose once, when the host destroys the window, unless disposal has
                // already started or finished; this closes the shown report.
                this.Dispose();
            }

            base.WndProc(ref m);
        }

        private void InteropUserControl_ControlAdded(object sender, ControlEventArgs e)
        {
            // Each child control added, the viewer included, gets ValidationHandler attached by
            // the helper.
            ActiveXControlHelpers.WireUpHandlers(e.Control, new EventHandler(this.ValidationHandler));
        }

        internal void ValidationHandler(object sender, EventArgs e)
        {
            // Acts only once focus has left this control and all its children, since moving focus
            // between children is not a Leave.
            if (!ContainsFocus)
            {
                OnLeave(e);

                if (CausesValidation)
                {
                    System.ComponentModel.CancelEventArgs ce = new System.ComponentModel.CancelEventArgs();
                    OnValidating(ce);

                    // A cancelled Validating returns focus to the active child and skips
                    // Validated; with no active child, Validated is still raised.
                    if (ce.Cancel && ActiveControl != null)
                    {
                        ActiveControl.Focus();
                        return;
                    }

                    OnValidated(e);
                }
            }
        }

        /// <summary>
        /// Adds a report parameter to the control to override default report parameters.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        public void AddParameter(string name, object value)
        {
            // Dictionary.Add throws ArgumentException if the name was already added, so each
            // parameter name can be added only once for the life of the control.
            parameters.Add(name, value);
        }

        /// <summary>
        /// Loads the given report from the specified location, using the specified database details.
        /// </summary>
        /// <param name="reportLocation">The location of the report on disk.</param>
        /// <param name="database">The database to load data from.</param>
        /// <param name="server">The server to use.</param>
        /// <param name="useWinAuth">Use Windows authentication instead of SQL?</param>
        /// <param name="user">The username to use if windows authentication is disabled.</param>
        /// <param name="password">The password to use if windows authentication is disabled.</param>
        public void LoadReport(string reportLocation, string database, string server, bool useWinAuth, string user, string password)
        {
            // Kept outside the try so the catch block can close a report that was loaded but never
            // reached the viewer.
            ReportDocument report = null;
            try
            {
                // Lets the viewer keep the parameter values already in use when the report is
                // refreshed instead of asking for them again.
                CrystalReportViewer1.ReuseParameterValuesOnRefresh = true;

                ConnectionInfo connectionInfo = new ConnectionInfo();

                DbConnectionAttributes cAttrs = new DbConnectionAttributes();
                // These OLE DB logon properties are not used directly; they are stored under
                // QE_LogonProperties on the connection below.
                cAttrs.Collection.Set("Provider", "MSOLEDBSQL");
                cAttrs.Collection.Set("Application Intent", "READWRITE");
                cAttrs.Collection.Set("Auto Translate", "-1");
                cAttrs.Collection.Set("Connect Timeout", "600");
                cAttrs.Collection.Set("DataTypeCompatibility", "80");
                cAttrs.Collection.Set("General Timeout", "0");
                cAttrs.Collection.Set("MARS Connection", "0");
                cAttrs.Collection.Set("MultisubnetFailover", "0");
                cAttrs.Collection.Set("OLE DB Services", "-5");
                cAttrs.Collection.Set("Tag with column collation when possible", "0");
                cAttrs.Collection.Set("Trust Server Certificate", "0");
                cAttrs.Collection.Set("Use DSN Default Properties", "False");
                cAttrs.Collection.Set("Use Encryption for Data", "0");
                cAttrs.Collection.Set("Data Source", server);
                cAttrs.Collection.Set("Initial Catalog", database);
                // The property text follows useWinAuth: true gives "True", false gives "False",
                // matching connectionInfo.IntegratedSecurity.
                if (useWinAuth)
                {
                    cAttrs.Collection.Set("Integrated Security", "True");
                }
                else
                {
                    cAttrs.Collection.Set("Integrated Security", "False");
                }
                cAttrs.Collection.Set("Use FMTONLY", "0");

                // Describes an OLE DB (ADO) connection for the report engine, carrying the same
                // server and database in both the engine attributes and the plain properties.
                connectionInfo.Type = ConnectionInfoType.CRQE;
                connectionInfo.Attributes.Collection.Set("QE_DatabaseName", database);
                connectionInfo.Attributes.Collection.Set("Database DLL", "crdb_ado.dll");
                connectionInfo.Attributes.Collection.Set("QE_DatabaseType", "OLE DB (ADO)");
                connectionInfo.Attributes.Collection.Set("QE_LogonProperties", cAttrs);
                connectionInfo.Attributes.Collection.Set("QE_ServerDescription", server);
                connectionInfo.Attributes.Collection.Set("QE_SQLDB", "True");
                connectionInfo.Attributes.Collection.Set("SSO Enabled", "False");
                connectionInfo.DatabaseName = database;
                connectionInfo.ServerName = server;
                connectionInfo.IntegratedSecurity = useWinAuth;

                // User and password are set only for SQL authentication; with Windows
                // authentication they are ignored even if given.
                if (!useWinAuth)
                {
                    connectionInfo.UserID = user;
                    connectionInfo.Password = password;
                }

                //load the report from the location
                report = new ReportDocument();
                report.Load(reportLocation);

                //Set the database connection details
                Tables tables = report.Database.Tables;
                // Every table gets the same connection, so the report is assumed to read all its
                // tables from the one server and database.
                foreach (Table table in tables)
                {
                    TableLogOnInfo logonInfo = table.LogOnInfo;
                    logonInfo.ConnectionInfo = connectionInfo;
                    table.ApplyLogOnInfo(logonInfo);
                }

                //load the report into the viewer, then close the one it showed before
                object previous = CrystalReportViewer1.ReportSource;
                // The new report is shown before the old one is closed, so the viewer never holds
                // a closed document.
                CrystalReportViewer1.ReportSource = report;
                CloseReport(previous);

                //load the parameters, in place of those of an earlier load
                CrystalReportViewer1.ParameterFieldInfo.Clear();
                // One parameter field per dictionary entry, each with one discrete value; with an
                // empty dictionary the viewer gets no parameter values from here.
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    ParameterField field = new ParameterField();
                    field.Name = parameter.Key;
                    ParameterDiscreteValue val = new ParameterDiscreteValue();
                    field.CurrentValues.Add(val);
                    val.Value = parameter.Value;
                    CrystalReportViewer1.ParameterFieldInfo.Add(field);
                }

                // Restricts the export formats offered in the viewer to the set encoded in this
                // value.
                CrystalReportViewer1.AllowedExportFormats = 268435439;
            }
            catch (Exception ex)
            {
                // A report that did not reach the viewer is closed here.
                if (report != CrystalReportViewer1.ReportSource)
                {
                    // A failure before the viewer took the new report, for example in Load or when
                    // applying logon details, leaves it open only here, so it is closed; a report
                    // already in the viewer stays there and is closed later by replacement or
                    // Dispose.
                    CloseReport(report);
                }
                // GetBaseException returns the innermost exception, so the host sees the root
                // cause rather than any wrapper, and the outer exception's stack trace is lost.
                throw ex.GetBaseException();
            }
        }

        // Closing a report releases its engine job and temporary files.
        private static void CloseReport(object reportSource)
        {
            // Anything other than a ReportDocument, null included, is left untouched.
            ReportDocument report = reportSource as ReportDocument;
            if (report != null)
            {
                report.Close();
                report.Dispose();
            }
        }
    }
}
