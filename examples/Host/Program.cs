// Does a COM host's part for the library, since there is no COM here:
//   Host.exe /register | /unregister
//   Host.exe REPORT SERVER DATABASE USER PASSWORD EXPORTFILE FORMAT [NAME=VALUE ...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NewCrystalWrapper;

/// <summary>
/// Runs the library without a COM host. With /register or /unregister it calls every static method
/// in the library's assembly that carries the matching COM registration attribute, passing that
/// method's type. Otherwise it reads the report, the connection, the export file, the format and
/// any NAME=VALUE parameters from the command line, and exports through the _CrystalExport
/// interface. It then prints the export's full path and shows the same report in an
/// InteropUserControl on a form until the window closes. Any exception prints its innermost message
/// and gives exit code 1; with no arguments, args[0] throws and lands there too. Substring(1) plus
/// "ed" turns "/register" into "registered". An empty user selects Windows authentication.
/// Splitting with a count of 2 keeps later '=' in the value, so "Filter=a=b" gives "Filter" and
/// "a=b". GetBaseException unwraps the TargetInvocationException that method.Invoke raises.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (args[0] == "/register" || args[0] == "/unregister")
            {
                // What regasm does: call each type's ComRegisterFunction or ComUnregisterFunction.
                Type attribute = args[0] == "/register" ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
                foreach (Type type in typeof(CrystalExport).Assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.IsDefined(attribute)))
                    {
                        method.Invoke(null, new object[] { type });
                        Console.WriteLine(args[0].Substring(1) + "ed " + type.FullName);
                    }
                }
                return 0;
            }

            string report = args[0], server = args[1], database = args[2], user = args[3], password = args[4];
            bool useWinAuth = user.Length == 0;
            string[][] parameters = args.Skip(7).Select(a => a.Split(new[] { '=' }, 2)).ToArray();

            // As a late-bound client: through the _CrystalExport interface.
            CrystalExport._CrystalExport export = new CrystalExport();
            foreach (string[] parameter in parameters)
            {
                export.AddParameter(parameter[0], parameter[1]);
            }
            export.ExportReport(report, database, server, useWinAuth, user, password, args[5], (CrystalExport.ExportType)Enum.Parse(typeof(CrystalExport.ExportType), args[6]));
            Console.WriteLine(Path.GetFullPath(args[5]));

            // As a host form: the control fills a window.
            var control = new InteropUserControl { Dock = DockStyle.Fill };
            control.Click += () => Console.WriteLine("Click");
            control.DblClick += () => Console.WriteLine("DblClick");
            var form = new Form { Text = "NewCrystalWrapper host", Width = 640, Height = 360 };
            form.Controls.Add(control);
            foreach (string[] parameter in parameters)
            {
                control.AddParameter(parameter[0], parameter[1]);
            }
            control.LoadReport(report, database, server, useWinAuth, user, password);
            Application.Run(form);
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.GetBaseException().Message);
            return 1;
        }
    }
}
