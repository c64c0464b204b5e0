/*
 * Settings types describing a report's tables, body, column layout, actions, scale and colors;
 * they hold values only.
 */
using System.Drawing;

namespace elriDor
{
    public class ReportTable
    {
        public string ReportName { get; set; }
        public ReportColumns[] ReportDataColumns { get; set; }
    }

    public class ReportBody
    {
        public ReportSections ReportBodySection { get; set; }
        public ReportItems ReportControlItems { get; set; }
    }

    public class ReportColumnSettings
    {
        public int Columns { get; set; }
        public int ColumnsSpacing { get; set; }
    }

    public class ReportActions
    {
        public ReportActionType ActionType { get; set; }
        public string ValueOrExpression { get; set; }
    }

    /// <summary>
    /// Height and Width are doubles with no unit or range enforced here.
    /// </summary>
    public class ReportScale
    {
        public double Height { get; set; }
        public double Width { get; set; }
    }

    /// <summary>
    /// Color is a struct, so any side left unset stays Color.Empty rather than null.
    /// </summary>
    public class ReportColor
    {
        public Color Default { get; set; }
        public Color Left { get; set; }
        public Color Right { get; set; }
        public Color Top { get; set; }
        public Color Bottom { get; set; }
    }
}
