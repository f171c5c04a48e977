/*
 * Hosts one InteropUserControl on a shown form for each test, and disposes the form afterwards.
 * The tests check how a report loads into the child viewer, that reloading or disposing releases
 * it, the OLE colour conversion, that Click and DblClick reach host delegates, focus validation
 * across windows, and the COM registry keys. Tests in the assembly run one at a time, so real
 * focus and registry keys are never changed by two tests at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Windows.Forms;
using Microsoft.Win32;
using NewCrystalWrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InteropUserControlTests : IDisposable
{
    private readonly Form form = new Form();
    private readonly InteropUserControl control = new InteropUserControl();

    public InteropUserControlTests()
    {
        form.Controls.Add(control);
        form.Show();
        // Pumps messages so that the window and control handles exist before a test touches focus.
        Application.DoEvents();
    }

    public void Dispose()
    {
        form.Dispose();
    }

    [Fact]
    public void LoadReportFillsTheViewer()
    {
        control.AddParameter("startdate", "2024-01-01");
        control.LoadReport(CrystalExportTests.Sample, "Sales", "db01", false, "reporter", "secret");

        // The viewer is the control's first child.
        var viewer = (CrystalReportViewer)control.Controls[0];
        var report = (ReportDocument)viewer.ReportSource;
        Assert.Equal(DockStyle.Fill, viewer.Dock);
        Assert.All(report.Database.Tables.Cast<Table>(), t => Assert.Equal("reporter", t.LogOnInfo.ConnectionInfo.UserID));
        // Unlike the export, the viewer holds exactly one field, and that field keeps the name
        // exactly as it was added.
        Assert.Equal("Parameter startdate []: 2024-01-01", viewer.ParameterFieldInfo.Single().ToString());
        Assert.True(viewer.ReuseParameterValuesOnRefresh);
        Assert.Throws<FileNotFoundException>(() => control.LoadReport("missing.rpt", "Sales", "db01", true, "", ""));
    }

    [Fact]
    public void ReloadingOrDisposingReleasesTheReport()
    {
        // Each of 76 rounds loads twice into a new control and then disposes it.
        for (int i = 0; i <= 75; i++)
        {
            var other = new InteropUserControl();
            other.LoadReport(CrystalExportTests.Sample, "Sales", "db01", true, "", "");
            other.LoadReport(CrystalExportTests.Sample, "Sales", "db01", true, "", "");
            other.Dispose();
        }
    }

    [Fact]
    public void ColoursRoundTripThroughOleNumbers()
    {
        // OLE colours keep red in the low byte, so 0x0000FF is red. Color.Blue (R 0, G 0, B 255)
        // comes back as 0xFF0000.
        control.ForegroundColor = 0x0000FF;
        control.BackColor = Color.Blue;
        Assert.Equal(Color.Red.ToArgb(), control.ForeColor.ToArgb());
        Assert.Equal(0xFF0000, control.BackgroundColor);
    }

    [Fact]
    public void ClickAndDblClickReachTheHost()
    {
        var raised = new List<string>();
        control.Click += () => raised.Add("Click");
        control.DblClick += () => raised.Add("DblClick");
        foreach (string method in new[] { "OnClick", "OnDoubleClick" })
        {
            // OnClick and OnDoubleClick are protected, so reflection raises them. The host events
            // are parameterless delegates.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }
        Assert.Equal(new[] { "Click", "DblClick" }, raised);
    }

    [Fact]
    public void FocusLeavingTheControlOrAChildValidates()
    {
        var raised = new List<string>();
        bool cancel = false;
        control.Leave += (s, e) => raised.Add("Leave");
        control.Validating += (s, e) => { raised.Add("Validating"); e.Cancel = cancel; };
        control.Validated += (s, e) => raised.Add("Validated");
        // Focus moves to another window, as it does in a COM host, where no .NET form raises these events.
        var host = new Form();
        var box = new TextBox();
        host.Controls.Add(box);
        host.Show();
        Control viewer = control.Controls[0];
        // Clears the log, then pumps messages before and after the focus moves, so the focus
        // events arrive before the asserts.
        Action moveFocus = () =>
        {
            raised.Clear();
            Application.DoEvents();
            box.Focus();
            Application.DoEvents();
        };

        viewer.Focus();
        moveFocus();
        Assert.Equal(new[] { "Leave", "Validating", "Validated" }, raised);

        // When Validating is cancelled, focus stays on the viewer and Validated is not raised.
        cancel = true;
        viewer.Focus();
        moveFocus();
        Assert.Equal(new[] { "Leave", "Validating" }, raised);
        Assert.True(viewer.Focused);

        cancel = false;
        // With the viewer disabled, focus starts on the control itself, so leaving the control,
        // not only a child, must validate too.
        viewer.Enabled = false;
        control.Focus();
        moveFocus();
        Assert.Equal(new[] { "Leave", "Validating", "Validated" }, raised);
        host.Dispose();
    }

    [Fact]
    public void RegisterAndUnregisterWriteTheControlKeys()
    {
        Type type = typeof(InteropUserControl);
        string key = @"CLSID\" + type.GUID.ToString("B");
        // Like regasm, finds the single non-public static method that carries the attribute and
        // calls it with the type.
        Action<Type> call = attribute => type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(m => m.IsDefined(attribute)).Invoke(null, new object[] { type });

        call(typeof(ComRegisterFunctionAttribute));
        Assert.NotNull(Registry.ClassesRoot.OpenSubKey(key + @"\Control"));
        // The default value of MiscStatus must be stored as the string "131457".
        Assert.Equal("131457", Registry.ClassesRoot.OpenSubKey(key + @"\MiscStatus").GetValue(""));

        // Unregistering must remove both subkeys.
        call(typeof(ComUnregisterFunctionAttribute));
        Assert.Null(Registry.ClassesRoot.OpenSubKey(key + @"\Control"));
        Assert.Null(Registry.ClassesRoot.OpenSubKey(key + @"\MiscStatus"));
    }
}
