// Stand-in for the Crystal Reports runtime (CrystalDecisions.CrystalReports.Engine): a report is a text
// file with a line "Table NAME" for each table and "Parameter NAME [SUBREPORT]" for each parameter field.
// Each loaded report holds one of the engine's 75 processing jobs until it is closed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class Table
    {
        private ConnectionInfo connection;

        public Table(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public TableLogOnInfo LogOnInfo
        {
            get { return new TableLogOnInfo { ConnectionInfo = connection }; }
        }

        public void ApplyLogOnInfo(TableLogOnInfo logOnInfo)
        {
            connection = logOnInfo.ConnectionInfo;
        }

        // The line that an export or the viewer shows for this table; the password is never shown.
        public override string ToString()
        {
            if (connection == null)
            {
                return "Table " + Name + ": not logged on";
            }
            return "Table " + Name + ": server " + connection.ServerName + ", database " + connection.DatabaseName + ", "
                + (connection.IntegratedSecurity ? "integrated security" : "user " + connection.UserID);
        }
    }

    public class Tables : List<Table>
    {
    }

    public class Database
    {
        public Tables Tables { get; } = new Tables();
    }

    public class ReportDocument : IDisposable
    {
        private const int JobLimit = 75;
        private static int openJobs;
        private bool loaded;

        public Database Database { get; } = new Database();
        public ParameterFields ParameterFields { get; } = new ParameterFields();

        public void Load(string filename)
        {
            string[] lines = File.ReadAllLines(filename);
            if (Interlocked.Increment(ref openJobs) > JobLimit)
            {
                Interlocked.Decrement(ref openJobs);
                throw new InvalidOperationException("The maximum report processing jobs limit has been reached.");
            }
            loaded = true;
            foreach (string line in lines)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 1 && words[0] == "Table")
                {
                    Database.Tables.Add(new Table(words[1]));
                }
                else if (words.Length > 1 && words[0] == "Parameter")
                {
                    ParameterFields.Add(new ParameterField { Name = words[1], ReportName = words.Length > 2 ? words[2] : "" });
                }
            }
        }

        public void Close()
        {
            if (loaded)
            {
                loaded = false;
                Interlocked.Decrement(ref openJobs);
            }
        }

        public void Dispose()
        {
            Close();
        }

        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            File.WriteAllText(fileName, formatType + Environment.NewLine + this);
        }

        // A plain text rendering: a line for each table, then one for each parameter field.
        public override string ToString()
        {
            return string.Join(Environment.NewLine, Database.Tables.Cast<object>().Concat(ParameterFields)) + Environment.NewLine;
        }
    }
}
