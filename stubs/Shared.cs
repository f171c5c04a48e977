// Stand-in for the Crystal Reports runtime (CrystalDecisions.Shared): only the members that the library calls.
using System.Collections.Generic;
using System.Linq;

namespace CrystalDecisions.Shared
{
    /// <summary>
    /// Only CRQE here; the runtime's ConnectionInfoType has further members.
    /// </summary>
    public enum ConnectionInfoType
    {
        CRQE
    }

    /// <summary>
    /// Ten formats only; the runtime's ExportFormatType has more members than these.
    /// </summary>
    public enum ExportFormatType
    {
        CrystalReport,
        RptR,
        PortableDocFormat,
        ExcelWorkbook,
        CharacterSeparatedValues,
        EditableRTF,
        HTML40,
        WordForWindows,
        TabSeperatedText,
        Xml
    }

    public class NamedValues : Dictionary<string, object>
    {
        public void Set(string name, object value)
        {
            this[name] = value;
        }
    }

    public class DbConnectionAttributes
    {
        public NamedValues Collection { get; } = new NamedValues();
    }

    public class ConnectionInfo
    {
        public ConnectionInfoType Type { get; set; }
        public DbConnectionAttributes Attributes { get; } = new DbConnectionAttributes();
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public bool IntegratedSecurity { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
    }

    public class TableLogOnInfo
    {
        public ConnectionInfo ConnectionInfo { get; set; }
    }

    public class ParameterDiscreteValue
    {
        public object Value { get; set; }
    }

    public class ParameterValues : List<ParameterDiscreteValue>
    {
    }

    public class ParameterField
    {
        public string Name { get; set; }
        public string ReportName { get; set; } = "";
        public ParameterValues CurrentValues { get; } = new ParameterValues();

        // The line that an export or the viewer shows for this field.
        public override string ToString()
        {
            return "Parameter " + Name + " [" + ReportName + "]: " + string.Join(", ", CurrentValues.Select(v => v.Value));
        }
    }

    public class ParameterFields : List<ParameterField>
    {
    }
}
