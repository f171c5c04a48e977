// Stand-in for the Crystal Reports runtime (CrystalDecisions.Windows.Forms): a viewer that paints the
// plain text rendering of its report and the parameter fields it was given.
using System;
using System.Drawing;
using System.Windows.Forms;
using CrystalDecisions.Shared;

namespace CrystalDecisions.Windows.Forms
{
    public class CrystalReportViewer : UserControl
    {
        private object reportSource;

        public int ActiveViewIndex { get; set; }
        public bool ReuseParameterValuesOnRefresh { get; set; }
        public ParameterFields ParameterFieldInfo { get; } = new ParameterFields();
        public int AllowedExportFormats { get; set; }

        public object ReportSource
        {
            get { return reportSource; }
            set { reportSource = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, reportSource + string.Join(Environment.NewLine, ParameterFieldInfo), Font, Point.Empty, ForeColor);
        }
    }
}
