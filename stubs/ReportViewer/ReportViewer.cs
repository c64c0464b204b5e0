// Stand-in for Microsoft.Reporting.WinForms (the ReportViewer control's LocalReport), which no
// registry serves. Only the members elriDor calls are here. It does not interpret the report
// definition: Render draws the data source's table (column captions and rows) on A4 landscape
// page images, one JPEG a page, or writes it as a SpreadsheetML workbook for "Excel".
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security;
using System.Text;

namespace Microsoft.Reporting.WinForms
{
    public delegate Stream CreateStreamCallback(string name, string extension, Encoding encoding, string mimeType, bool willSeek);

    public class ReportViewer
    {
        public LocalReport LocalReport { get; } = new LocalReport();
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, DataTable value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public DataTable Value { get; set; }
    }

    public class Warning
    {
    }

    public class RenderingExtension
    {
        internal RenderingExtension(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class LocalReport
    {
        // A4 landscape at 96 dpi.
        private const int PageWidth = 1123, PageHeight = 794, Margin = 38, RowHeight = 20;

        public Collection<ReportDataSource> DataSources { get; } = new Collection<ReportDataSource>();
        public bool EnableExternalImages { get; set; }
        public string ReportDefinition { get; private set; }

        public void LoadReportDefinition(TextReader report)
        {
            ReportDefinition = report.ReadToEnd();
        }

        public void Refresh()
        {
        }

        public RenderingExtension[] ListRenderingExtensions()
        {
            return new[] { new RenderingExtension("IMAGE"), new RenderingExtension("EXCEL"), new RenderingExtension("PDF") };
        }

        /// <summary>
        /// Render ignores format and deviceInfo, so any format, PDF included, gives JPEG page
        /// images through createStream, and warnings is always empty. The real LocalReport renders
        /// the format asked for, laid out as the report definition says.
        /// </summary>
        public void Render(string format, string deviceInfo, CreateStreamCallback createStream, out Warning[] warnings)
        {
            warnings = new Warning[0];
            DataTable table = Table();
            int rowsPerPage = (PageHeight - 2 * Margin) / RowHeight - 1;
            int pages = Math.Max(1, (table.Rows.Count + rowsPerPage - 1) / rowsPerPage);
            float columnWidth = (PageWidth - 2 * Margin) / (float)Math.Max(1, table.Columns.Count);
            using (Font font = new Font(FontFamily.GenericSansSerif, 7f))
            using (Font bold = new Font(font, FontStyle.Bold))
            {
                for (int page = 0; page < pages; page++)
                {
                    using (Bitmap bitmap = new Bitmap(PageWidth, PageHeight))
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(Color.White);
                        for (int c = 0; c < table.Columns.Count; c++)
                            g.DrawString(table.Columns[c].Caption, bold, Brushes.Black, new RectangleF(Margin + c * columnWidth, Margin, columnWidth, RowHeight));
                        g.DrawLine(Pens.Black, Margin, Margin + RowHeight - 2, PageWidth - Margin, Margin + RowHeight - 2);
                        for (int r = page * rowsPerPage, line = 1; r < Math.Min(table.Rows.Count, (page + 1) * rowsPerPage); r++, line++)
                            for (int c = 0; c < table.Columns.Count; c++)
                                g.DrawString(Convert.ToString(table.Rows[r][c]), font, Brushes.Black, new RectangleF(Margin + c * columnWidth, Margin + line * RowHeight, columnWidth, RowHeight));
                        Stream stream = createStream("page" + (page + 1), "jpg", null, "image/jpeg", false);
                        using (MemoryStream jpeg = new MemoryStream())
                        {
                            bitmap.Save(jpeg, ImageFormat.Jpeg);
                            byte[] bytes = jpeg.ToArray();
                            // libgdiplus writes no density into the JFIF header: set 96 dpi, so that
                            // the page image fills an A4 page.
                            if (bytes.Length > 18 && bytes[6] == 'J' && bytes[7] == 'F' && bytes[8] == 'I' && bytes[9] == 'F')
                            {
                                bytes[13] = 1;
                                bytes[14] = 0; bytes[15] = 96;
                                bytes[16] = 0; bytes[17] = 96;
                            }
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every format gives the same SpreadsheetML bytes with an xls extension and an Excel MIME
        /// type, and every cell is typed String. The real LocalReport returns the bytes and MIME
        /// type of the format asked for.
        /// </summary>
        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding, out string extension, out string[] streams, out Warning[] warnings)
        {
            mimeType = "application/vnd.ms-excel";
            encoding = null;
            extension = "xls";
            streams = new string[0];
            warnings = new Warning[0];
            DataTable table = Table();
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\"?>\n<?mso-application progid=\"Excel.Sheet\"?>\n"
                + "<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">\n"
                + "<Worksheet ss:Name=\"" + SecurityElement.Escape(table.TableName) + "\"><Table>\n");
            xml.Append("<Row>");
            foreach (DataColumn column in table.Columns)
                xml.Append("<Cell><Data ss:Type=\"String\">").Append(SecurityElement.Escape(column.Caption)).Append("</Data></Cell>");
            xml.Append("</Row>\n");
            foreach (DataRow row in table.Rows)
            {
                xml.Append("<Row>");
                foreach (object value in row.ItemArray)
                    xml.Append("<Cell><Data ss:Type=\"String\">").Append(SecurityElement.Escape(Convert.ToString(value))).Append("</Data></Cell>");
                xml.Append("</Row>\n");
            }
            xml.Append("</Table></Worksheet></Workbook>\n");
            return Encoding.UTF8.GetBytes(xml.ToString());
        }

        /// <summary>
        /// Only the first data source is read, and its Name is ignored. The real LocalReport
        /// matches each data source by name to a dataset of the report definition.
        /// </summary>
        private DataTable Table()
        {
            return DataSources.Count > 0 && DataSources[0].Value != null ? DataSources[0].Value : new DataTable("Empty");
        }
    }
}
