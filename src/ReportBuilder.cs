using System.Data;

namespace elriDor
{
    /// <summary>
    /// What ReportDynamicEngine builds a report definition from: the data set, the body with its
    /// tables, and the optional page header and footer.
    /// </summary>
    public class ReportBuilder
    {
        public DataSet DataSource { get; set; }
        /// <summary>
        /// Nothing sets it, so it stays true and InitAutoGenerateReport builds one table per
        /// DataTable.
        /// </summary>
        public bool AutoGenerateReport { get; set; } = true;
        public ReportBody Body { get; set; }
        public ReportPage Page { get; set; }
    }

    public class ReportPage
    {
        public ReportSections ReportHeader { get; set; }
        public ReportSections ReportFooter { get; set; }
    }

    public class ReportSections
    {
        public ReportScale Size { get; set; }
        public bool PrintOnFirstPage { get; set; }
        public bool PrintOnLastPage { get; set; }
        public ReportItems ReportControlItems { get; set; }
    }

    public class ReportItems
    {
        public ReportTable[] ReportTable { get; set; }
        public ReportTextBoxControl[] TextBoxControls { get; set; }
    }

    public class ReportColumns
    {
        public ReportTextBoxControl ColumnCell { get; set; }
        public string HeaderText { get; set; }
        public ReportDimensions HeaderColumnPadding { get; set; }
        public ReportSort SortDirection { get; set; }
    }

    public enum ReportSort
    {
        Ascending,
        Descending
    }

    public class ReportTextBoxControl
    {
        public string Name { get; set; }
        public ReportScale Size { get; set; }
        public ReportDimensions Padding { get; set; }
        public string ValueOrExpression { get; set; }
    }

    /// <summary>
    /// Padding in points; a non-zero Default stands for all four sides.
    /// </summary>
    public class ReportDimensions
    {
        public double Default { get; set; }
        public double Left { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
    }

    public enum ReportActionType
    {
        Literal,
        Expression
    }

    /// <summary>
    /// The report's data set; generateRdlcReport adds its one table.
    /// </summary>
    public class DynamicSO : DataSet
    {
    }

    public class SOPaymentDetail
    {
    }
}
