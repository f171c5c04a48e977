/*
 * Exposes a COM-visible wrapper that loads a Crystal Reports file, points its tables at a SQL
 * Server database through an OLE DB (ADO) connection, fills main-report parameters and writes the
 * result to disk. Callers first queue values with AddParameter and then call ExportReport. The
 * queued values live in one instance dictionary that ExportReport never clears, so a later export
 * on the same object applies them again. Late-bound clients reach both methods through the
 * _CrystalExport dispatch interface.
 */
using System;
using System.Collections.Generic;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;

namespace NewCrystalWrapper
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid(CrystalExport.ClassId)]
    [ComClass(CrystalExport.ClassId, CrystalExport.InterfaceId, CrystalExport.EventsId)]
    public class CrystalExport : CrystalExport._CrystalExport
    {
        #region "Enumerated types"
        /// <summary>
        /// Each member equals the matching ExportFormatType value, so the cast in ExportReport
        /// passes the chosen format to the engine unchanged.
        /// </summary>
        public enum ExportType
        {
            PDF = (int)CrystalDecisions.Shared.ExportFormatType.PortableDocFormat,
            RPT = (int)CrystalDecisions.Shared.ExportFormatType.CrystalReport,
            RPTR = (int)CrystalDecisions.Shared.ExportFormatType.RptR,
            XLS = (int)CrystalDecisions.Shared.ExportFormatType.ExcelWorkbook,
            CSV = (int)CrystalDecisions.Shared.ExportFormatType.CharacterSeparatedValues,
            RTF = (int)CrystalDecisions.Shared.ExportFormatType.EditableRTF,
            HTML = (int)CrystalDecisions.Shared.ExportFormatType.HTML40,
            WORD = (int)CrystalDecisions.Shared.ExportFormatType.WordForWindows,
            TAB = (int)CrystalDecisions.Shared.ExportFormatType.TabSeperatedText,
            XML = (int)CrystalDecisions.Shared.ExportFormatType.Xml
        }
        #endregion

        #region "COM Metadata"
        public const string ClassId = "2e65b53b-a06c-4e4f-836e-db4d76c9d5f8";
        public const string InterfaceId = "1198ae84-6e2c-4485-9368-e77b4b0d0418";
        public const string EventsId = "33eedca4-6451-4ae9-8efe-09797d0050aa";
        #endregion

        #region "Instance variables"
        /// <summary>
        /// Keys use the default case-sensitive comparer, so "Year" and "YEAR" can both be stored,
        /// and both would then be added to the same report parameter because matching in
        /// ExportReport ignores case.
        /// </summary>
        private Dictionary<string, object>  parameters;
        #endregion

        // Constructor
        public CrystalExport()
        {
            parameters = new Dictionary<string, object>();
        }

        // Parameter handling
        public void AddParameter(string name, object value)
        {
            // Dictionary.Add throws on a name already present or on a null name, so each exact
            // name can be queued only once per instance.
            parameters.Add(name, value);
        }

        // Process export
        public void ExportReport(string reportLocation, string database, string server, bool useWinAuth, string user, string password, string exportFile, ExportType format)
        {
            // Create and set database info
            var ci = new ConnectionInfo();
            // These settings become the nested QE_LogonProperties bag below; they are passed to
            // the OLE DB provider, while the outer ci attributes tell the Crystal query engine
            // which database driver to use.
            var connAttrs = new DbConnectionAttributes();
            connAttrs.Collection.Set("Provider", "MSOLEDBSQL");
            connAttrs.Collection.Set("Application Intent", "READWRITE");
            connAttrs.Collection.Set("Auto Translate", "-1");
            connAttrs.Collection.Set("Connect Timeout", "600");
            connAttrs.Collection.Set("DataTypeCompatibility", "80");
            connAttrs.Collection.Set("General Timeout", "0");
            connAttrs.Collection.Set("MARS Connection", "0");
            connAttrs.Collection.Set("MultisubnetFailover", "0");
            connAttrs.Collection.Set("OLE DB Services", "-5");
            connAttrs.Collection.Set("Tag with column collation when possible", "0");
            connAttrs.Collection.Set("Trust Server Certificate", "0");
            connAttrs.Collection.Set("Use DSN Default Properties", "False");
            connAttrs.Collection.Set("Use Encryption for Data", "0");
            connAttrs.Collection.Set("Data Source", server);
            connAttrs.Collection.Set("Initial Catalog", database);
            // Windows authentication and SQL login are mutually exclusive here; the same flag also
            // drives ci.IntegratedSecurity further down.
            if (useWinAuth)
            {
                connAttrs.Collection.Set("Integrated Security", "True");
            }
            else
            {
                connAttrs.Collection.Set("Integrated Security", "False");
            }
            connAttrs.Collection.Set("Use FMTONLY", "0");
            ci.Type = CrystalDecisions.Shared.ConnectionInfoType.CRQE;
            ci.Attributes.Collection.Set("QE_DatabaseName", database);
            ci.Attributes.Collection.Set("Database DLL", "crdb_ado.dll");
            ci.Attributes.Collection.Set("QE_DatabaseType", "OLE DB (ADO)");
            ci.Attributes.Collection.Set("QE_LogonProperties", connAttrs);
            ci.Attributes.Collection.Set("QE_ServerDescription", server);
            ci.Attributes.Collection.Set("QE_SQLDB", "True");
            ci.Attributes.Collection.Set("SSO Enabled", "False");
            ci.DatabaseName = database;
            ci.ServerName = server;
            ci.IntegratedSecurity = useWinAuth;
            // Credentials are copied only for SQL authentication; with Windows authentication the
            // user and password arguments are ignored.
            if (!useWinAuth)
            {
                ci.UserID = user;
                ci.Password = password;
            }

            // Create report object and add database connection to each table
            var rpt = new ReportDocument();
            try
            {
                rpt.Load(reportLocation);
                // Every table gets the same ConnectionInfo; the LogOnInfo is read, changed and
                // handed back through ApplyLogOnInfo so the engine uses the new connection.
                foreach (Table tbl in rpt.Database.Tables)
                {
                    var li = tbl.LogOnInfo;
                    li.ConnectionInfo = ci;
                    tbl.ApplyLogOnInfo(li);
                }

                // Add parameters
                foreach (var kv in parameters)
                {
                    var pfd = new ParameterField();
                    pfd.Name = kv.Key;
                    // One discrete value object per queued entry is shared by every report
                    // parameter that matches the name.
                    var v = new ParameterDiscreteValue();
                    pfd.CurrentValues.Add(v);
                    v.Value = kv.Value;
                    foreach (ParameterField prm in rpt.ParameterFields)
                    {
                        // Matching ignores case and requires an empty ReportName, limiting it to
                        // main-report parameters: key "region" matches "Region" with ReportName ""
                        // but not a "Region" whose ReportName is "Sub1".
                        if ((prm.Name.ToUpper() == kv.Key.ToUpper()) && (prm.ReportName.Length == 0))
                        {
                            // The value is appended to CurrentValues rather than replacing what is
                            // already there.
                            prm.CurrentValues.Add(v);
                        }
                    }
                }

                // Process export
                rpt.ExportToDisk((CrystalDecisions.Shared.ExportFormatType)format, exportFile);
            }
            finally
            {
                // Closing the report releases its engine job and temporary files, whether or not the
                // export succeeded.
                rpt.Close();
                rpt.Dispose();
            }
        }

        #region "COM Interface"
        /// <summary>
        /// The GUID and the DispIds must stay fixed so already-compiled late-bound callers keep
        /// working.
        /// </summary>
        [ComVisible(true)]
        [Guid(InterfaceId)]
        public interface _CrystalExport
        {
            [DispId(1)]
            void AddParameter(string name, object value);

            [DispId(2)]
            void ExportReport(string reportLocation, string database, string server, bool useWinAuth, string user, string password, string exportFile, ExportType format);
        }
        #endregion
    }
}
