/*
 * Tests CrystalExport through its _CrystalExport interface, reading each export file back. The
 * asserted file lists the engine's format name first, then one line per table logon, then one line
 * per parameter field. The Export helper writes to a fresh temp file and always uses server db01,
 * database Sales and fixed credentials. The tests cover how names are matched, Windows
 * authentication, release of engine jobs over many exports, refused names, parameters kept between
 * exports and the mapping from ExportType to ExportFormatType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CrystalDecisions.Shared;
using NewCrystalWrapper;
using Xunit;

public class CrystalExportTests
{
    /// <summary>
    /// Also used by InteropUserControlTests as the report file.
    /// </summary>
    internal static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.rpt");

    private static string[] Export(CrystalExport._CrystalExport export, bool useWinAuth, CrystalExport.ExportType format = CrystalExport.ExportType.PDF)
    {
        // GetTempFileName creates an empty file, so every export overwrites an existing file.
        string file = Path.GetTempFileName();
        export.ExportReport(Sample, "Sales", "db01", useWinAuth, "reporter", "secret", file, format);
        return File.ReadAllLines(file);
    }

    [Fact]
    public void ExportSetsMainReportParametersWithoutCaseAndLogsOnEveryTable()
    {
        CrystalExport._CrystalExport export = new CrystalExport();
        export.AddParameter("startdate", "2024-01-01");
        export.AddParameter("Region", "North");

        // "startdate" comes out as "StartDate", so names match without regard to case and keep the
        // report's spelling. The field in subreport OrderDetails, which has the same name, stays
        // empty, because only fields with an empty ReportName take values.
        Assert.Equal(new[]
        {
            "PortableDocFormat",
            "Table Customers: server db01, database Sales, user reporter",
            "Table Orders: server db01, database Sales, user reporter",
            "Parameter StartDate []: 2024-01-01",
            "Parameter Region []: North",
            "Parameter Region [OrderDetails]: ",
        }, Export(export, false));
    }

    [Fact]
    public void WindowsAuthenticationLeavesTheUserOut()
    {
        Assert.Equal("Table Orders: server db01, database Sales, integrated security", Export(new CrystalExport(), true)[2]);
    }

    [Fact]
    public void EachExportReleasesItsEngineJobWhetherItSucceedsOrFails()
    {
        CrystalExport._CrystalExport export = new CrystalExport();
        string file = Path.GetTempFileName();
        // Runs 76 rounds. In each one a good export is followed by one that fails, because
        // Path.Combine treats the temp file as a folder, so writing there raises an IOException or
        // a subclass, which ThrowsAny accepts.
        for (int i = 0; i <= 75; i++)
        {
            export.ExportReport(Sample, "Sales", "db01", true, "", "", file, CrystalExport.ExportType.CSV);
            Assert.ThrowsAny<IOException>(() => export.ExportReport(Sample, "Sales", "db01", true, "", "", Path.Combine(file, "out.csv"), CrystalExport.ExportType.CSV));
        }
    }

    [Fact]
    public void NameAddedTwiceOrNullIsRefused()
    {
        var export = new CrystalExport();
        export.AddParameter("Region", "North");
        // The same name, added a second time, is refused.
        Assert.Throws<ArgumentException>(() => export.AddParameter("Region", "South"));
        Assert.Throws<ArgumentNullException>(() => export.AddParameter(null, "South"));
    }

    [Fact]
    public void ParametersStayForLaterExports()
    {
        var export = new CrystalExport();
        export.AddParameter("Region", "North");
        // The first export must leave the parameters in place for the next one.
        Export(export, false);
        export.AddParameter("StartDate", "2024-01-01");

        string[] lines = Export(export, false);
        // StartDate comes before Region even though it was added later, so the lines follow the
        // report's field order and not the order of the AddParameter calls.
        Assert.Equal("Parameter StartDate []: 2024-01-01", lines[3]);
        Assert.Equal("Parameter Region []: North", lines[4]);
    }

    [Fact]
    public void ExportTypeReachesTheEngineAsItsOwnFormat()
    {
        var formats = new Dictionary<CrystalExport.ExportType, ExportFormatType>
        {
            { CrystalExport.ExportType.PDF, ExportFormatType.PortableDocFormat },
            { CrystalExport.ExportType.RPT, ExportFormatType.CrystalReport },
            { CrystalExport.ExportType.RPTR, ExportFormatType.RptR },
            { CrystalExport.ExportType.XLS, ExportFormatType.ExcelWorkbook },
            { CrystalExport.ExportType.CSV, ExportFormatType.CharacterSeparatedValues },
            { CrystalExport.ExportType.RTF, ExportFormatType.EditableRTF },
            { CrystalExport.ExportType.HTML, ExportFormatType.HTML40 },
            { CrystalExport.ExportType.WORD, ExportFormatType.WordForWindows },
            { CrystalExport.ExportType.TAB, ExportFormatType.TabSeperatedText },
            { CrystalExport.ExportType.XML, ExportFormatType.Xml },
        };
        // With the count pinned at ten, a new ExportType member that has no entry in the map fails
        // the test.
        Assert.Equal(10, Enum.GetValues(typeof(CrystalExport.ExportType)).Length);
        foreach (var format in formats)
        {
            Assert.Equal(format.Value.ToString(), Export(new CrystalExport(), false, format.Key)[0]);
        }
    }
}
