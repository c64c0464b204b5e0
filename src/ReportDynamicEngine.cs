/*
 * Builds report-definition (RDL) markup as one string by concatenating XML fragments around the
 * tables of a ReportBuilder's DataSet. Callers first store captions, label/value pairs and payment
 * details with GetColumnHeaders, GetFirstTextBoxes and GetSOPaymentDetails; these static fields
 * feed every later step, so they must be set before GenerateReport. GetReportData turns each
 * DataTable into a ReportTable, gets an inner Tablix per table from GenerateTable, wraps it with
 * labels and images, adds DataSources, DataSets and parameters, and fills a template from
 * SOReportBuilderList by token replacement. The PDFReport and GroupingExists flags of
 * _SOPaymentDetails[0] choose a flat or a nested grouped layout.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace elriDor
{
    /// <summary>
    /// All shared inputs live in the static fields below, so every instance reads and writes the
    /// same lists. Two reports built at the same time on different instances would see each other's
    /// captions, label pairs and payment details. The instance methods are only entry points to the
    /// static helpers.
    /// </summary>
    public class ReportDynamicEngine
    {
        /// <summary>
        /// Caption list set by GetColumnHeaders. GetTableColumns and GenerateTableHeaderRow loop
        /// over this list rather than over the table's columns, yet they index the column array at
        /// the same position. Captions must therefore follow the DataTable column order, and the
        /// list must not be longer than the column array.
        /// </summary>
        public static List<ColumnHeaderNames> _columnHeaderNames = null;
        /// <summary>
        /// Label/value pairs that GetReportData turns into two textboxes each. The field stays null
        /// until GetFirstTextBoxes runs, and GetReportData reads its Count without a check. A
        /// report started before that call therefore fails, and GenerateReport returns "ERROR".
        /// </summary>
        public static List<FirstTextBox> firstTextBoxes = null;
        /// <summary>
        /// Payment details shared by every generator; only element [0] is read anywhere. That
        /// element carries the PDFReport and GroupingExists switches, the grouping lists,
        /// expressions, visibility lists, image path and template list. The list needs at least one
        /// element before GenerateReport runs, or the first access throws.
        /// </summary>
        public static List<DynamicSOPaymentDetails> _SOPaymentDetails = null;
        /// <summary>
        /// After GetFirstTextBoxes, both this field and firstTextBoxes refer to the caller's list;
        /// GetReportData reads the other field.
        /// </summary>
        public static List<FirstTextBox> _firstTextBoxes = null;

        public static double totalWidth = Convert.ToDouble(ConfigurationManager.AppSettings["totalWidth"]);

        /// <summary>
        /// Stores and returns the caller's own list reference. The empty list created first is
        /// replaced by the assignment right after it, so later edits the caller makes to its list
        /// also show up in the next report.
        /// </summary>
        public List<ColumnHeaderNames> GetColumnHeaders(List<ColumnHeaderNames> columnHeaderNames)
        {
            _columnHeaderNames = new List<ColumnHeaderNames>();
            _columnHeaderNames = columnHeaderNames;
            return _columnHeaderNames;
        }

        /// <summary>
        /// Keeps the caller's list in both static fields and returns it. The second assignment is
        /// what makes the list visible to GetReportData's label loop.
        /// </summary>
        public List<FirstTextBox> GetFirstTextBoxes(List<FirstTextBox> firstTexts)
        {
            _firstTextBoxes = new List<FirstTextBox>();
            _firstTextBoxes = firstTexts;


            firstTextBoxes = _firstTextBoxes;

            return _firstTextBoxes;
        }

        /// <summary>
        /// Stores the caller's payment details for all helpers. Like the other setters, it keeps
        /// the reference rather than a copy, so every later step reads element [0] of the caller's
        /// list.
        /// </summary>
        public List<DynamicSOPaymentDetails> GetSOPaymentDetails(List<DynamicSOPaymentDetails> SOPaymentDetails)
        {
            _SOPaymentDetails = new List<DynamicSOPaymentDetails>();
            _SOPaymentDetails = SOPaymentDetails;
            return _SOPaymentDetails;
        }

        /// <summary>
        /// Logs, runs GetReportData and returns its text. Any exception escaping GetReportData
        /// (null static lists, a missing template entry, a null Body) is logged and becomes the
        /// literal string "ERROR", so callers must test for that value rather than catch. The
        /// object behind reportBuilder gets its Body replaced during initialization. The caller's
        /// variable itself is never reassigned, because GetReportData receives the reference by
        /// value.
        /// </summary>
        public string GenerateReport(ref ReportBuilder reportBuilder)
        {
            try
            {
                Global.getInstance("").Log("GenerateReport", "START", "NO Params Yet", DateTime.Now);
                 
                string StrReport = GetReportData(reportBuilder);
                Global.getInstance("").Log("GenerateReport", "END", "Success", DateTime.Now);
                return StrReport;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateReport", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return "ERROR";
            }
        }

        /// <summary>
        /// Builds the in-memory table description from the DataSet: one ReportTable per DataTable
        /// and one ReportColumns per DataColumn, installed as the builder's Body. Returns the same
        /// builder. A null builder, a null DataSource or a DataSet with no tables skips the work
        /// and comes back unchanged. An exception is logged and yields null; GetReportData then
        /// fails on its next step and the whole report becomes "ERROR".
        /// </summary>
        public ReportBuilder InitAutoGenerateReport(ReportBuilder reportBuilder)
        {
            Global.getInstance("").Log("InitAutoGenerateReport", "START", "Initializing the ReportBuilder", DateTime.Now);
            try
            {
                // All three conditions must hold before ds.Tables is touched. The && chain stops
                // at the first false one, so a null builder is never dereferenced here.
                if (reportBuilder != null && reportBuilder.DataSource != null && reportBuilder.DataSource.Tables.Count > 0)
                {
                    Global.getInstance("").Log("InitAutoGenerateReport", "reportBuilder not null", "Tables Count:" + reportBuilder.DataSource.Tables.Count, DateTime.Now);
                    DataSet ds = reportBuilder.DataSource;
                    int Count = ds.Tables.Count;
                    // When AutoGenerateReport is false, the caller's own body is kept.
                    ReportTable[] tables = new ReportTable[Count];

                    if (reportBuilder.AutoGenerateReport == true)
                    {
                        // Tables keep DataSet order. Each ReportTable is named after its
                        // DataTable's TableName. That name is reused as the DataSet name in
                        // GetDataSetTables and inside every Tablix and cell name, so it must be
                        // usable in those names exactly as it stands.
                        for (int table = 0; table < Count; table++)
                        {
                            DataTable dtTable = ds.Tables[table];
                            ReportColumns[] columns = new ReportColumns[dtTable.Columns.Count];

                            // Every column of one table gets the same size, 4 by 1, and padding
                            // with Default 2. GetDimensions writes a nonzero Default as that many
                            // points on all four sides, so wherever this padding is applied the
                            // cell gets 2pt on each side.
                            ReportScale size = new ReportScale();
                            size.Width = 4;
                            size.Height = 1;

                            ReportDimensions paddingColumns = new ReportDimensions();
                            paddingColumns.Default = 2;

                            // The DataColumn name is written unchanged as the cell Name and the
                            // HeaderText. Later it also becomes the Field name, the DataField and
                            // every Fields!<name>.Value expression. Columns therefore keep
                            // DataTable order and spelling all the way into the markup.
                            for (int column = 0; column < dtTable.Columns.Count; column++)
                            {
                                columns[column] = new ReportColumns
                                {
                                    ColumnCell = new ReportTextBoxControl
                                    {
                                        Name = dtTable.Columns[column].ColumnName,
                                        
                                        Size = size,
                                        Padding = paddingColumns
                                    },
                                    HeaderText = dtTable.Columns[column].ColumnName,
                                    HeaderColumnPadding=paddingColumns,
                                };
                            }

                            // ReportName feeds the DataSet name and the Tablix and cell names.
                            // ReportDataColumns is the column order that every row builder and
                            // hierarchy builder walks.
                            tables[table] = new ReportTable
                            {
                                ReportName = dtTable.TableName,
                                ReportDataColumns = columns
                            };
                        }
                        //Assign the tables to the ReportBuilder
                        reportBuilder.Body = new ReportBody();
                        // Body was just replaced, so any ReportItems the caller had put into it
                        // are dropped. Only the generated table list remains for GenerateTable and
                        // GetDataSet to read.
                        reportBuilder.Body.ReportControlItems = new ReportItems();
                        reportBuilder.Body.ReportControlItems.ReportTable = tables;
                    }

                    
                }
                Global.getInstance("").Log("InitAutoGenerateReport", "END", "Report Initialized", DateTime.Now);
                // The builder is returned whether or not the guard above passed. A builder with no
                // tables still reaches GetReportData, which then depends on a Body the caller
                // supplied.
                return reportBuilder;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("InitAutoGenerateReport", "Exception:", ex.Message, DateTime.Now);
                return null;
            }
        }

        /// <summary>
        /// Produces the final report text in a fixed order: initialize tables, build the inner
        /// Tablix markup, the label textboxes and images, DataSources/DataSets, optional parameters
        /// and the outer Tablix, then replace the tokens of a template. It reads firstTextBoxes and
        /// _SOPaymentDetails[0] throughout without null checks, so both must be set. Any exception
        /// propagates to GenerateReport.
        /// </summary>
        public string GetReportData(ReportBuilder reportBuilder)
        {
            // The returned builder is the same object, now holding a generated Body when
            // AutoGenerateReport is true. The log call right after reads Body.ReportControlItems,
            // so a builder that reaches this point without a Body throws here.
            reportBuilder = InitAutoGenerateReport(reportBuilder);
            Global.getInstance("").Log("GetReportData", "START", "Get Report Data Params: " + Global.getInstance("").serializeToJSON(reportBuilder.Body.ReportControlItems), DateTime.Now);

            string StrReport = "";
            string strReportXML = null;
            string strReportBody = "";
            string strReportDataSet = "";
            string strReportParameters = "";
            string strFirstTextBoxes = "";
             
            // Top, in inches, of the first label/value row. The loop below moves each later row
            // 0.25 in up the page, which is the height of one textbox.
            double valueOfTop = 2.40366;
            // ZIndex counter for the label textboxes. Each entry consumes two values, label then
            // value, so three entries use 1 through 6. The images and title below use fixed ZIndex
            // values 16, 17 and 18.
            double zindex = 1;

            string strTable = null;



            // Inner Tablix markup for every table, built before the labels so it comes first
            // inside the outer Rectangle. When GenerateTable fails it returns the exception
            // message. That text is not blank, so the check further down embeds it like markup.
            strTable = GenerateTable(reportBuilder);
            Global.getInstance("").Log("GetReportData", "Process", "TableData: " + Global.getInstance("").serializeToJSON(strTable), DateTime.Now);
            /*FIRST TEXT BOXES*/

            for (int i = 0; i < firstTextBoxes.Count; i++)
            {
                // TextBoxName and TextBoxValue are escaped for the markup, so a value containing
                // < or & stays text.
                strFirstTextBoxes = strFirstTextBoxes + @"
                    <Textbox Name=""f_Textbox" + i + @""">
                     <CanGrow>true</CanGrow>
                     <KeepTogether>true</KeepTogether>
                      <Paragraphs>
                          <Paragraph>
                             <TextRuns>
                                <TextRun>
                                   <Value>" + System.Security.SecurityElement.Escape(firstTextBoxes[i].TextBoxName) + @":</Value>
                                   <Style>
                                      <FontWeight>Bold</FontWeight>
                                   </Style>
                                </TextRun>
                             </TextRuns>
                             <Style />
                          </Paragraph>
                       </Paragraphs>
                        <rd:DefaultName>Textbox16</rd:DefaultName>
                       <Top>" + valueOfTop + @"in</Top>
                       <Left>0.05963in</Left>
                       <Height>0.25in</Height>
                       <Width>1.75694in</Width>
                       <ZIndex>" + zindex++ + @"</ZIndex>
                       <Style>
                          <Border>
                       <Style>None</Style>
                       </Border>
                       <PaddingLeft>2pt</PaddingLeft>
                       <PaddingRight>2pt</PaddingRight>
                       <PaddingTop>2pt</PaddingTop>
                       <PaddingBottom>2pt</PaddingBottom>
                       </Style>
                    </Textbox>
                    <Textbox Name=""fv_Textbox" + i + @""">
                       <CanGrow>true</CanGrow>
                       <KeepTogether>true</KeepTogether>
                       <Paragraphs>
                          <Paragraph>
                             <TextRuns>
                                <TextRun>
                                   <Value>" + System.Security.SecurityElement.Escape(firstTextBoxes[i].TextBoxValue) + @"</Value>
                                   <Style />
                                </TextRun>
                             </TextRuns>
                             <Style>
                                <TextAlign>Left</TextAlign>
                             </Style>
                          </Paragraph>
                       </Paragraphs>
                       <rd:DefaultName>Textbox17</rd:DefaultName><Top>" + valueOfTop + @"in</Top>
                       <Left>1.89644in</Left>
                       <Height>0.25in</Height>
                       <Width>2.52475in</Width>
                       <ZIndex>" + zindex++ + @"</ZIndex>
                       <Style>
                          <Border>
                       <Style>None</Style>
                       </Border>
                       <PaddingLeft>2pt</PaddingLeft>
                       <PaddingRight>2pt</PaddingRight>
                       <PaddingTop>2pt</PaddingTop>
                       <PaddingBottom>2pt</PaddingBottom>
                       </Style>
                    </Textbox>
                ";
                // Worked trace: rows sit at 2.40366, 2.15366 and 1.90366 in, and so on. The tenth
                // row is at 0.15366 in, which is still positive, so the eleventh gets 0.15366 -
                // 0.25 = -0.09634 in. Only then does the else branch run, and from the twelfth row
                // on every pair is placed at Top 0. The label and value of one entry share the
                // same Top, at Left 0.05963 in and 1.89644 in.
                if (valueOfTop > 0)
                {
                    valueOfTop = valueOfTop - .25;
                }
                else
                {
                    valueOfTop = 0;
                }

            }

            // The external image is added for every output type, placed at the top right at Left
            // 25.23547 cm. Its Value is "file:" followed by ExternalImageURL exactly as stored.
            strFirstTextBoxes =strFirstTextBoxes+ @"
            <Image Name=""Image2"">
               <Source>External</Source>
               <Value>file:" + _SOPaymentDetails[0].ExternalImageURL + @"</Value>
               <Sizing>FitProportional</Sizing>
               <Top>0.17861cm</Top>
               <Left>25.23547cm</Left>
               <Height>2.73119cm</Height>
               <Width>2.27542cm</Width>
               <ZIndex>16</ZIndex>
               <Style>
                  <Border>
               <Style>None</Style>
               </Border>
               </Style>
            </Image>
            ";

            // Non-PDF output additionally gets an embedded logo at the top left and a centred 15pt
            // title 25 in wide. The embedded Value names an image the template has to define; that
            // definition arrives through the {EmbeddedImageData} token replaced further down.
            if (_SOPaymentDetails[0].PDFReport == false)
            {

            strFirstTextBoxes += @"
                            <Image Name=""Image1"">
                              <Source>Embedded</Source>
                              <Value>ixriRioLogo</Value>
                              <Sizing>Fit</Sizing>
                              <Top>0.01389in</Top>
                              <Left>0.02084in</Left>
                              <Height>0.67708in</Height>
                              <Width>2.47916in</Width>
                              <ZIndex>17</ZIndex>
                              <Style>
                                <Border>
                                  <Style>None</Style>
                                </Border>
                              </Style>
                            </Image>
            ";

            strFirstTextBoxes += @"
                            <Textbox Name=""Textbox112"">
                              <CanGrow>true</CanGrow>
                              <KeepTogether>true</KeepTogether>
                              <Paragraphs>
                                <Paragraph>
                                  <TextRuns>
                                    <TextRun>
                                      <Value>Merchant Standing Order Payment Report</Value>
                                      <Style>
                                        <FontSize>15pt</FontSize>
                                        <Color>DimGray</Color>
                                      </Style>
                                    </TextRun>
                                  </TextRuns>
                                  <Style>
                                    <TextAlign>Center</TextAlign>
                                  </Style>
                                </Paragraph>
                              </Paragraphs>
                              <rd:DefaultName>Textbox112</rd:DefaultName>
                              <Top>0.09696in</Top>
                              <Left>2.5in</Left>
                              <Height>0.32152in</Height>
                              <Width>25in</Width>
                              <ZIndex>18</ZIndex>
                              <Style>
                                <Border>
                                  <Style>None</Style>
                                </Border>
                                <PaddingLeft>2pt</PaddingLeft>
                                <PaddingRight>2pt</PaddingRight>
                                <PaddingTop>2pt</PaddingTop>
                                <PaddingBottom>2pt</PaddingBottom>
                              </Style>
                            </Textbox>
                            
            ";
            }
            Global.getInstance("").Log("GetReportData", "Process", "_firstTextBoxes: " + Global.getInstance("").serializeToJSON(strFirstTextBoxes), DateTime.Now);


            // DataSources and DataSets for every Body table. GetDataSet returns "" when the
            // builder has no tables, and the exception message when something inside fails.
            strReportDataSet = GetDataSet(reportBuilder);
            // Parameters exist only when visbilityColumns has entries; otherwise
            // strReportParameters stays "" and the {ReportParametersAndLayout} token is replaced
            // by nothing. A null list is tested before Count, so it is treated the same as an
            // empty one.
            if(_SOPaymentDetails[0].visbilityColumns!=null && _SOPaymentDetails[0].visbilityColumns.Count>0)
            {
                strReportParameters = GenerateReportParameters(reportBuilder);
            }


            // The outer Tablix opens with one column totalWidth inches wide and one row 3.90877 in
            // high. That row's cell is a Rectangle holding the inner tables, followed by the label
            // textboxes and images. When strTable is blank, this opening is left out and
            // strReportBody holds only the closing text appended next.
            if (strTable.Trim() != "")
            {
                strReportBody = @"
                      <Tablix Name=""DynamicSOPaymentDetails"">
                            <TablixBody>
                            <TablixColumns>
                                <TablixColumn>
                                  <Width>" + totalWidth + @"in</Width>
                                </TablixColumn>
                            </TablixColumns>
                            <TablixRows>
                                <TablixRow>
                                  <Height>3.90877in</Height>
                                  <TablixCells>
                                    <TablixCell>
                                      <CellContents>
                                        <Rectangle Name=""Rectangle4"">
                                           <ReportItems>
                                            " + strTable + strFirstTextBoxes + "</ReportItems>";
            }
            // The outer row hierarchy groups on Fields!SOReference.Value, so the whole Rectangle,
            // inner tables included, repeats once per distinct SOReference. GetDataSetFields
            // declares only the table's own columns, so the DataTable needs a column named
            // SOReference.
            strReportBody = strReportBody +
              "              <KeepTogether>true</KeepTogether>" + @"
                                          <Style>
                                             <Border>
                                               <Style>None</Style>
                                             </Border>
                                          </Style>
                                       </Rectangle>
                                    </CellContents>
                                   </TablixCell>
                                  </TablixCells>
                                </TablixRow>
                              </TablixRows>
                            </TablixBody>
                            <TablixColumnHierarchy>
                              <TablixMembers>
                                <TablixMember />
                              </TablixMembers>
                            </TablixColumnHierarchy>
                            <TablixRowHierarchy>
                               <TablixMembers>
                                   <TablixMember>
                                     <Group Name=""SOReferenceGroup"">
                                        <GroupExpressions>
                                          <GroupExpression>=Fields!SOReference.Value</GroupExpression>
                                        </GroupExpressions>
                                     </Group>
                                   </TablixMember>
                               </TablixMembers>
                            </TablixRowHierarchy>";
            // The two layouts differ only in the outer Tablix's placement and size. PDF is
            // 10.83106 in wide and 3.90877 in high; the other layout is 29.4685 in wide and
            // 4.96398 in high.
            if (_SOPaymentDetails[0].PDFReport == true)
            {
                strReportBody = strReportBody + @" <Top>0.02711in</Top>
                            <Height>3.90877in</Height>
                            <Width>10.83106in</Width>
                            <Style>
                              <Border>
                                <Style>None</Style>
                              </Border>
                            </Style>
                           </Tablix>";


            }
            else
            {
                strReportBody = strReportBody + @" <Top>0.00917in</Top>
                                  <Height>4.96398in</Height>
                                  <Width>29.4685in</Width>
                                  <Style>
                                     <Border>
                                        <Style>None</Style>
                                     </Border>
                                  </Style>
                               </Tablix>";
            }


            // Template choice: PDF output takes the Value of the first SOReportBuilderList entry
            // whatever its token. Other output takes the first entry whose token equals
            // "{staticexcelso}", ignoring case. If no entry carries that token, the filtered list
            // is empty, indexing it throws and GenerateReport returns "ERROR".
            if (_SOPaymentDetails[0].PDFReport == true)
            {
                strReportXML = _SOPaymentDetails[0].SOReportBuilderList[0].Value;
            }
            else
            {
                List<SOReportBuilder> StaticRDLEXCEl = _SOPaymentDetails[0].SOReportBuilderList.Where(x => x.SODynamicReportXML.ToLower().Equals("{staticexcelso}")).ToList();
                strReportXML = StaticRDLEXCEl[0].Value;
            }

            // Walks every template entry and fills a placeholder when the entry's trimmed token is
            // one of four known names; other tokens are ignored. A placeholder is replaced only if
            // the list holds an entry with its token; otherwise it stays in the output as literal
            // text. String.Replace changes every occurrence, so a placeholder used twice in the
            // template is filled twice.
            for (int i = 0; i < _SOPaymentDetails[0].SOReportBuilderList.Count; i++)
            {
                if (_SOPaymentDetails[0].SOReportBuilderList[i].SODynamicReportXML.Trim() == "{DataSourcesSets}")
                {
                        // The token checked is "{DataSourcesSets}", but the text replaced in the
                        // template is "{DataSetsSources}". The template has to use the second
                        // spelling for the DataSources/DataSets block to appear.
                        strReportXML = strReportXML.Replace("{DataSetsSources}", strReportDataSet);
                }
                else if (_SOPaymentDetails[0].SOReportBuilderList[i].SODynamicReportXML.Trim() == "{Tablix}")
                {
                    // The outer Tablix built above, carrying the inner tables, labels and images,
                    // replaces {Tablix}.
                    strReportXML = strReportXML.Replace("{Tablix}", strReportBody);
                }
                else if (_SOPaymentDetails[0].SOReportBuilderList[i].SODynamicReportXML.Trim() == "{EmbeddedImageData}")
                {
                    // Only this token takes its replacement from the entry's own Value. Embedded
                    // image definitions therefore come ready-made from the list instead of being
                    // generated here.
                    strReportXML = strReportXML.Replace("{EmbeddedImageData}", _SOPaymentDetails[0].SOReportBuilderList[i].Value);
                }
                else if (_SOPaymentDetails[0].SOReportBuilderList[i].SODynamicReportXML.Trim() == "{ReportParametersAndLayout}")
                {
                    // Receives the ReportParameters block, or nothing when no visibility columns
                    // were given.
                    strReportXML = strReportXML.Replace("{ReportParametersAndLayout}", strReportParameters);
                }

            }
            Global.getInstance("").Log("GetReportData", "END", Global.getInstance("").serializeToJSON(StrReport), DateTime.Now);

            StrReport = strReportXML;
            return StrReport;
        }

        /// <summary>
        /// Fixed page setup fragment: 29.5 cm by 21 cm, with 0.1 cm margins on all sides and 1 cm
        /// column spacing.
        /// </summary>
        private static string GetReportPageSettings()
        {
            return @"<PageHeight>21cm</PageHeight> 
                <PageWidth>29.5cm</PageWidth> 
                <LeftMargin>0.1cm</LeftMargin> 
                <RightMargin>0.1cm</RightMargin> 
                <TopMargin>0.1cm</TopMargin> 
                <BottomMargin>0.1cm</BottomMargin> 
                <ColumnSpacing>1cm</ColumnSpacing>";
        }

        /// <summary>
        /// Builds a PageHeader from reportBuilder.Page.ReportHeader. It writes the header's height
        /// and first/last-page flags, one GetTextBox per header control, and then a fixed embedded
        /// image. Height comes from Size.Height written in inches.
        /// </summary>
        private static string GetPageHeader(ReportBuilder reportBuilder)
        {
            string strHeader = "";
            // Returns "" when there is no Page or header, so callers can append the result
            // unconditionally. The flags below are bools whose ToString gives True or False,
            // lowered to the true/false spelling the markup uses.
            if (reportBuilder.Page == null || reportBuilder.Page.ReportHeader == null)
                return "";

            ReportSections reportHeader = reportBuilder.Page.ReportHeader;
            //Header Meta
            strHeader = @"<PageHeader> 
                          <Height>" + reportHeader.Size.Height.ToString() + @"in</Height> 
                          <PrintOnFirstPage>" + reportHeader.PrintOnFirstPage.ToString().ToLower() + @"</PrintOnFirstPage> 
                          <PrintOnLastPage>" + reportHeader.PrintOnLastPage.ToString().ToLower() + @"</PrintOnLastPage> 
                          <ReportItems>";

            // ReportControlItems is read without a check and must be set. A null TextBoxControls
            // array just leaves the header with only the image.
            ReportTextBoxControl[] headerTextBoxes = reportBuilder.Page.ReportHeader.ReportControlItems.TextBoxControls;
            if (headerTextBoxes != null)
            {
                for (int i = 0; i < headerTextBoxes.Count(); i++)
                {
                    // Each header control becomes a GetTextBox with its ValueOrExpression as the
                    // single text run and no padding. GetTextBox places every box at the same
                    // fixed Top and Left.
                    strHeader += GetTextBox(headerTextBoxes[i].Name, null, headerTextBoxes[i].ValueOrExpression);
                }
            }

            // The header always ends with an embedded image named Logo at the top left. The
            // template therefore needs an embedded image of that name whenever a header is
            // written.
            strHeader += @" 
                            <Image Name=""Image1""> 
                              <Source>Embedded</Source> 
                              <Value>Logo</Value> 
                              <Sizing>FitProportional</Sizing> 
                              <Top>0.05807in</Top> 
                              <Left>0.06529in</Left> 
                              <Height>0.4375in</Height> 
                              <Width>1.36459in</Width> 
                              <ZIndex>1</ZIndex> 
                              <Style /> 
                            </Image> 
                          </ReportItems> 
                          <Style /> 
                        </PageHeader>";
            return strHeader;
        }

        /// <summary>
        /// Footer counterpart of GetPageHeader: a fixed 0.68425 in height, printed on first and
        /// last pages, one GetTextBox per footer control and no image. Returns "" when there is no
        /// Page or footer.
        /// </summary>
        private static string GetFooter(ReportBuilder reportBuilder)
        {
            string strFooter = "";
            if (reportBuilder.Page == null || reportBuilder.Page.ReportFooter == null)
                return "";
            strFooter = @"<PageFooter> 
                          <Height>0.68425in</Height> 
                          <PrintOnFirstPage>true</PrintOnFirstPage> 
                          <PrintOnLastPage>true</PrintOnLastPage> 
                          <ReportItems>";

            // Holds the footer's controls despite the variable name. ReportControlItems must be
            // set; a null array leaves an empty ReportItems.
            ReportTextBoxControl[] headerTextBoxes = reportBuilder.Page.ReportFooter.ReportControlItems.TextBoxControls;
            if (headerTextBoxes != null)
            {
                for (int i = 0; i < headerTextBoxes.Count(); i++)
                {
                    strFooter += GetTextBox(headerTextBoxes[i].Name, null, headerTextBoxes[i].ValueOrExpression);
                }
            }

            strFooter += @"</ReportItems> 
                          <Style /> 
                        </PageFooter>";
            return strFooter;
        }

        /// <summary>
        /// Writes a DataSources block with one DataSet-provider source named dsSOPaymentReport,
        /// followed by a DataSets block listing every Body table. Returns "" when the builder has
        /// no tables. On an exception it returns the message text, and that text is what
        /// GetReportData places into the template.
        /// </summary>
        private static string GetDataSet(ReportBuilder reportBuilder)
        {
            try
            {
                Global.getInstance("").Log("GetDataSet", "START", "Same Input For Report Builder", DateTime.Now);

                string strReportDataSet = "";

                // Needs the Body tables created by InitAutoGenerateReport or supplied by the
                // caller. The guard checks only the DataSet, so a builder with tables but no Body
                // throws inside and the method returns the exception message.
                if (reportBuilder != null && reportBuilder.DataSource != null && reportBuilder.DataSource.Tables.Count > 0)
                {
                    // The single data source name is passed to every DataSet so that each Query
                    // points at it. The same name reappears in the fixed DataSetInfo block written
                    // by GetDataSetFields.
                    string DataSourceName = "dsSOPaymentReport";
                    strReportDataSet = strReportDataSet + @"<DataSources>
                                <DataSource Name=""" + DataSourceName + @"""> 
                                  <ConnectionProperties> 
                                    <DataProvider>System.Data.DataSet</DataProvider> 
                                    <ConnectString>/* Local Connection */</ConnectString> 
                                  </ConnectionProperties> 
                                  <rd:DataSourceID>d4351ba3-c181-4071-a2ed-7bfa95c8ed4c</rd:DataSourceID> 
                                </DataSource> 
                              </DataSources> 
                              <DataSets>" + GetDataSetTables(reportBuilder.Body.ReportControlItems.ReportTable, DataSourceName) + "</DataSets>";
                }

                Global.getInstance("").Log("GetDataSet", "END", "DateSet: " + Global.getInstance("").serializeToJSON(strReportDataSet), DateTime.Now);
                return strReportDataSet;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GetDataSet", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }
        }

        /// <summary>
        /// One DataSet per ReportTable, in array order, each followed by blank lines. An empty
        /// array yields "". A failure returns the exception message, which GetDataSet then embeds
        /// inside its DataSets element.
        /// </summary>
        private static string GetDataSetTables(ReportTable[] tables, string DataSourceName)
        {
            try
            {
                Global.getInstance("").Log("GetDataSetTables", "START", "Tables: " + Global.getInstance("").serializeToJSON(tables) + "DataSourceName: " + DataSourceName, DateTime.Now);

                string strTables = "";
                for (int i = 0; i < tables.Length; i++)
                {
                    // Each DataSet is named after its table's ReportName and queries the shared
                    // source with fixed placeholder command text. Its Fields come from
                    // GetDataSetFields.
                    strTables = strTables + @"<DataSet Name=""" + tables[i].ReportName + @"""> 
                        <Query> 
                            <DataSourceName>" + DataSourceName + @"</DataSourceName> 
                            <CommandText>/* Local Query */</CommandText> 
                        </Query> 
                        " + GetDataSetFields(tables[i].ReportDataColumns) + @" 
                     </DataSet>";
                    strTables = strTables + @"
               
                   ";
                }

                Global.getInstance("").Log("GetDataSetTables", "END", "strTables: " + Global.getInstance("").serializeToJSON(strTables), DateTime.Now);
                return strTables;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GetDataSetTables", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }
        }

        /// <summary>
        /// Writes one Field per column, in column order, and then appends a fixed designer metadata
        /// block. A null column array throws on Length, and the method returns the exception
        /// message in place of the Fields element.
        /// </summary>
        private static string GetDataSetFields(ReportColumns[] reportColumns)
        {
            try
            {
                Global.getInstance("").Log("GetDataSetFields", "START", "strTables: " + Global.getInstance("").serializeToJSON(reportColumns), DateTime.Now);
                string strFields = "";
                strFields += @"<Fields>";
                for (int i = 0; i < reportColumns.Length; i++)
                {
                    // Name and DataField are the same cell name, so each field reads the DataTable
                    // column of that name. Every field is typed System.String; the Sum expressions
                    // GenerateTextBox writes convert with CDec before adding.
                    strFields = strFields + @"<Field Name=""" + reportColumns[i].ColumnCell.Name + @"""> 
                    <DataField>" + reportColumns[i].ColumnCell.Name + @"</DataField> 
                        <rd:TypeName>System.String</rd:TypeName>
                 </Field>";
                }
                strFields += "</Fields>";
                // A fixed designer metadata block naming dsSOPaymentReport and a table name is
                // appended to every DataSet's field list, whichever table that DataSet describes.
                strFields += "\r\n             <rd:DataSetInfo>\r\n            <rd:DataSetName>dsSOPaymentReport</rd:DataSetName>\r\n            <rd:SchemaPath>C:\\Users\\user1\\Desktop\\THURSDAY\\CHANGE ON SO 0 - ADD PARTNER\\elriDor_20200310\\elriDor\\DynamicSO.xsd</rd:SchemaPath>\r\n            <rd:TableName>SOPaymentDetails</rd:TableName>\r\n            <rd:TableAdapterFillMethod />\r\n            <rd:TableAdapterGetDataMethod />\r\n            <rd:TableAdapterName />\r\n          </rd:DataSetInfo>\r\n             ";

                Global.getInstance("").Log("GetDataSetFields", "START", "strFields: " + Global.getInstance("").serializeToJSON(strFields), DateTime.Now);

                return strFields;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GetDataSetFields", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }
        }

        /// <summary>
        /// For each ReportTable, builds a Tablix named table_&lt;ReportName&gt;. It writes the
        /// columns, a caption row, a detail row, total rows, the column hierarchy, a row hierarchy
        /// and a placement block. Grouped PDF output nests one row group per grouping level; all
        /// other output uses a Details group sorted by TranTime plus one grand-total row. Returns
        /// "" without tables, and the exception message on failure.
        /// </summary>
        private static string GenerateTable(ReportBuilder reportBuilder)
        {


            try
            {
                // Grouping levels for the row hierarchy, in list order, with groupings[0] as the
                // outermost group. Entries whose parentchildOrder is 1000 are left out here. The
                // column-skipping checks in the row builders still test the full groupingFields
                // list, so such a field's column is still dropped from the rows.
                var groupings = _SOPaymentDetails[0].groupingFields.Where(s => s.parentchildOrder != 1000).ToList();

                int GroupCount = groupings.Count - 1;

                
                // Total-row markup that follows the detail row; it is built in the branch below.
                string tabletablixText = "";
                // Size in inches of the row-header cells added per grouping level. The nested
                // caption level written with GenerateTextBoxHeader uses a fixed 0.74203 in
                // instead.
                double valueOfRowHeight = 1;
                string strTable = "";
                if (reportBuilder != null && reportBuilder.DataSource != null && reportBuilder.DataSource.Tables.Count > 0)
                {
                    Global.getInstance("").Log("GenerateTable", "Tablix START", "Forming the Inner Tablix", DateTime.Now);
                    ReportTable table = new ReportTable();
                    // One Tablix per ReportTable, appended one after another into strTable.
                    for (int tablecount = 0; tablecount < reportBuilder.Body.ReportControlItems.ReportTable.Length; tablecount++)
                    {
                        table = reportBuilder.Body.ReportControlItems.ReportTable[tablecount];
                        // The rows must match the hierarchies built below. The row hierarchy needs
                        // one leaf member per TablixRow, in this order: caption, detail, totals.
                        // The column hierarchy needs one member per cell in a row.
                        // GetTableColumns, the row builders and GetTableColumnHeirarchy each
                        // decide separately which columns to skip.
                        strTable = strTable + @"
                      <Tablix Name=""table_" + table.ReportName + @"""> 
                        <TablixBody> 
                          " + GetTableColumns(reportBuilder, table) + @" 
                          <TablixRows> 
                            " + GenerateTableHeaderRow(reportBuilder, table) + @"
                            " + GenerateTableRow(reportBuilder, table);

                        // Grouped PDF output writes one total row per level from the innermost
                        // down to the second, then a row from
                        // GenerateTableRowForFinalGroupingField, then a grand total when more than
                        // one level exists. Trace with two groupings: GroupCount starts at 2, the
                        // loop emits GenerateTableRowTotal with skip 2, labelled
                        // Total/<groupings[1].groupingField>, and stops at 1. The final-field row
                        // follows, GroupCount drops to 0 and the unlabelled grand total is added:
                        // three rows in all.
                        if (_SOPaymentDetails[0].GroupingExists==true && _SOPaymentDetails[0].PDFReport == true)
                        {
                            GroupCount = groupings.Count();
                            // The loop counts down and leaves at 1 or 0, so the skip values passed
                            // run from Count down to 2. With three groupings it writes rows for
                            // skip 3 and skip 2, labelled from groupings[2] and groupings[1].
                            for (; GroupCount >= 0; GroupCount--)  
                            {
                                if(GroupCount==0 || GroupCount ==1)
                                {
                                    break;
                                }
                                tabletablixText+= GenerateTableRowTotal(reportBuilder, table, groupings,GroupCount);
                            }

                            // Reached with GroupCount 1 whenever at least one grouping exists.
                            // With exactly one grouping the counter is held at 1, so no
                            // grand-total row is added and the final-field row is the only total
                            // row. With more groupings it drops to 0 and the grand total follows.
                            if(GroupCount == 1)
                            {
                                tabletablixText = tabletablixText + GenerateTableRowForFinalGroupingField(reportBuilder, table);
                                if(groupings.Count==1)
                                {
                                    GroupCount = 1;
                                }
                                else
                                {
                                    GroupCount = GroupCount - 1;
                                }
                            }

                            // Also taken when there are no groupings at all, because the loop
                            // starts at 0 and breaks at once. In that case only the grand total is
                            // written.
                            if(GroupCount==0)
                            {
                                tabletablixText = tabletablixText + GenerateTableRowTotal(reportBuilder, table,null,0);
                            }
                        }
                        else
                        {
                            // Flat output gets one grand-total row. Skip 0 means no Total/ label,
                            // and groupings may be null.
                            tabletablixText = tabletablixText + GenerateTableRowTotal(reportBuilder, table, null, 0);
                        }

                        strTable = strTable + tabletablixText;
                        // The column hierarchy follows the body. GetTableColumnHeirarchy must
                        // produce one member per cell the row builders emitted.
                        strTable = strTable + @"
                                </TablixRows>
                              </TablixBody>" + GetTableColumnHeirarchy(reportBuilder, table);

                       // The row hierarchy begins with the member for the caption row.
                       string strTablixRowHierarchy = ""; 
                       strTablixRowHierarchy = strTablixRowHierarchy+ @"<TablixRowHierarchy>
                                                <TablixMembers>
                                            ";
                        // Grouped PDF output gives the caption row's member one row-header cell
                        // per grouping level. Each cell is captioned with that level's
                        // groupingField through GenerateTextBoxHeaderColumnHeaders, so the caption
                        // row has as many header cells as the grouped rows below it.
                        if (_SOPaymentDetails[0].GroupingExists == true && _SOPaymentDetails[0].PDFReport == true)
                        {
                            strTablixRowHierarchy = strTablixRowHierarchy + @"
                                              <TablixMember>
                                                  <TablixHeader>
                                                    <Size>" + valueOfRowHeight.ToString() + @"in </Size>
                                                      <CellContents>" + GenerateTextBoxHeaderColumnHeaders("Grouping_", groupings[0].groupingField, "", false, null) + @"</CellContents>
                                                  </TablixHeader>
                                                   <TablixMembers>
                                            ";



                            // The index advances inside the loop body. Trace with two groupings: i
                            // = 1 writes the caption for groupings[1], and i becomes 2, equal to
                            // Count. A leaf member then closes the nesting and the member for
                            // groupings[0] is closed as well, giving two caption cells over a
                            // single leaf for the caption row.
                            if (groupings.Count>1)
                            {
                                for (int i = 1; i < groupings.Count; )
                                {
                                    strTablixRowHierarchy = strTablixRowHierarchy + @"
                                              <TablixMember>
                                                  <TablixHeader>
                                                      <Size>" + valueOfRowHeight.ToString() + @"in </Size>
                                                      <CellContents>" + GenerateTextBoxHeaderColumnHeaders("Grouping_", groupings[i].groupingField, "", false, null) + @"</CellContents>
                                                    </TablixHeader>
                                                    ";
                                    i++;
                                    if(i == groupings.Count())
                                    {
                                        strTablixRowHierarchy = strTablixRowHierarchy + @"<TablixMembers>
                                                                    <TablixMember/>
                                                                   </TablixMembers>
                                                                  </TablixMember>
                                                               </TablixMembers>";
                                        strTablixRowHierarchy += "</TablixMember>";
                                    }
                                    else if(i<groupings.Count())
                                    {
                                        strTablixRowHierarchy = strTablixRowHierarchy + @"<TablixMembers>
                                                                    <TablixMember>
                                                                        <TablixHeader>
                                                                         <Size>0.74203in</Size>
                                                                         <CellContents>
                                                                    " + GenerateTextBoxHeader(groupings[i].groupingField, groupings[i].groupingField, "", false, null) + @"
                                                                         </CellContents>
                                                                    </TablixHeader>";
                                    }
                                }
                            }
                            else
                            {
                                // With a single grouping, the caption for groupings[0] gets one
                                // leaf member, and its member is closed here.
                                strTablixRowHierarchy = strTablixRowHierarchy + @"
                                                <TablixMember/>
                                              </TablixMembers>
                                            </TablixMember>";
                            }
                        }
                        else
                        {
                            // Flat output: the caption row is a single static leaf member without
                            // row headers.
                            strTablixRowHierarchy = strTablixRowHierarchy + @"
                                                    <TablixMember />
                                                 ";
                        }

                        // Second part of the row hierarchy: the nested groups for the detail and
                        // group-total rows. They are kept in strHeader and appended after it is
                        // closed.
                        string strHeader = "";
                        if (_SOPaymentDetails[0].GroupingExists == true && _SOPaymentDetails[0].PDFReport == true)
                        {
                            // The outer group is named after groupings[0].groupingFieldValue and
                            // is grouped and sorted on that data field, whereas the captions above
                            // used groupingField. Group names must be unique across the report, so
                            // two grouping entries sharing a groupingFieldValue would give
                            // clashing names. Its row header shows the field value through
                            // GenerateFinalTextBox.
                            strHeader = strHeader + @"
                                              <TablixMember>
                                                <Group Name=""" + groupings[0].groupingFieldValue + @"""> 
                                                 <GroupExpressions>
                                                    <GroupExpression>=Fields!" + groupings[0].groupingFieldValue + @".Value</GroupExpression>
                                                  </GroupExpressions>
                                                </Group>
                                                <SortExpressions>
                                                  <SortExpression>
                                                    <Value>=Fields!" + groupings[0].groupingFieldValue + @".Value</Value>
                                                  </SortExpression>
                                                </SortExpressions>
                                                  <TablixHeader>
                                                    <Size>" + valueOfRowHeight.ToString() + @"in </Size>
                                                      <CellContents>" + GenerateFinalTextBox("Groupingfield_", groupings[0].groupingFieldValue, "", true, null) + @"</CellContents>
                                                  </TablixHeader>
                                                 <TablixMembers>
                                            ";
                            // Trace with two groupings: i = 1 opens the group on groupings[1] with
                            // its field value as row header. i becomes 2, equal to Count, so its
                            // children are the Details group sorted by TranTime and a static
                            // member kept with the group before it; these match the detail row and
                            // the per-level total row. A sibling member labelled
                            // Total/<groupings[0].groupingField> follows and matches the
                            // final-field row.
                            if (groupings.Count > 1)
                            {
                                for (int i = 1; i < groupings.Count; )
                                {
                                    strHeader = strHeader + @"
                                              <TablixMember>
                                                <Group Name=""" + groupings[i].groupingFieldValue + @"""> 
                                                 <GroupExpressions>
                                                    <GroupExpression>=Fields!" + groupings[i].groupingFieldValue + @".Value</GroupExpression>
                                                  </GroupExpressions>
                                                </Group>
                                                <SortExpressions>
                                                  <SortExpression>
                                                    <Value>=Fields!" + groupings[i].groupingFieldValue + @".Value</Value>
                                                  </SortExpression>
                                                </SortExpressions>
                                                  <TablixHeader>
                                                      <Size>" + valueOfRowHeight.ToString() + @"in </Size>
                                                      <CellContents>" + GenerateTextBox("", groupings[i].groupingFieldValue, "", true, null) + @"</CellContents>
                                                    </TablixHeader>
                                                    ";
                                    i++;
                                    if(i==groupings.Count())
                                    {
                                        strHeader = strHeader + @"
                                        <TablixMembers>
                                           <TablixMember>
                                              <Group Name=""Details"" />
                                              <SortExpressions>
                                                 <SortExpression>
                                                    <Value>=Fields!TranTime.Value</Value>
                                                 </SortExpression>
                                              </SortExpressions>
                                              <TablixMembers>
                                                 <TablixMember />
                                              </TablixMembers>
                                           </TablixMember>
                                           <TablixMember>
                                            <KeepWithGroup>Before</KeepWithGroup>
                                           </TablixMember>
                                        </TablixMembers>
                                        </TablixMember>";


                                        strHeader = strHeader + @"<TablixMember>
                                                 <TablixHeader>
                                                   <Size>" + valueOfRowHeight.ToString() + @"in </Size>
                                                    <CellContents>" + GenerateTotalTextBox("txtBox15", groupings[0].groupingField,"",false,null) + @"
                                                </CellContents>
                                               </TablixHeader>
                                               <KeepWithGroup>Before</KeepWithGroup>
                                            </TablixMember>
                                                ";
                                    }
                                    else if(i < groupings.Count)
                                    {
                                        // The intermediate group takes its name, grouping and
                                        // sorting from groupings[i].
                                        strHeader = strHeader + @"<TablixMembers>
                                                           <TablixMember>
                                                            <Group Name=""" + groupings[i].groupingFieldValue + @"""> 
                                                                 <GroupExpressions>
                                                                    <GroupExpression>=Fields!" + groupings[i].groupingFieldValue + @".Value</GroupExpression>
                                                                  </GroupExpressions>
                                                                </Group>
                                                                <SortExpressions>
                                                                  <SortExpression>
                                                                    <Value>=Fields!" + groupings[i].groupingFieldValue + @".Value</Value>
                                                                  </SortExpression>
                                                                </SortExpressions>
                                                                        <TablixHeader>
                                                                         <Size>0.74203in</Size>
                                                                         <CellContents>
                                                                    " + GenerateTextBox("Groupingfield_", groupings[i].groupingFieldValue, "", true, null) + @"
                                                                         </CellContents>
                                                                    </TablixHeader>";
                                    }
                                }
                            }
                            else
                            {
                                // With one grouping, the Details group sorted by TranTime is the
                                // only child of the groupings[0] group.
                                strHeader = strHeader + @"
                                        
                                          <TablixMember>
                                            <Group Name=""Details"" />
                                            <SortExpressions>
                                              <SortExpression>
                                                <Value>=Fields!TranTime.Value</Value>
                                              </SortExpression>
                                            </SortExpressions>
                                            <TablixMembers>
                                              <TablixMember />
                                            </TablixMembers>
                                          </TablixMember>
                                          
                                        ";
                            }
                        }
                        else
                        {
                            // Flat output writes the Details group straight into the row
                            // hierarchy, with a leaf member inside. strHeader is still empty here,
                            // so the closing text added to it next is what closes this Details
                            // member.
                            strTablixRowHierarchy = strTablixRowHierarchy + @"
                                                 <TablixMember>
                                                  <Group Name=""Details"" />
                                                   <SortExpressions>
                                                    <SortExpression>
                                                       <Value>=Fields!TranTime.Value</Value>
                                                    </SortExpression>
                                                 </SortExpressions>   
                                                 <TablixMembers>
                                                    <TablixMember />
                                                 ";
                        }

                        // Closes whichever member was opened last: the groupings[0] group in
                        // grouped PDF output, and the Details group otherwise.
                        strHeader += @"
                                  </TablixMembers>
                                </TablixMember>";
                        strTablixRowHierarchy = strTablixRowHierarchy + strHeader;




                        // Grouped PDF output ends with a member carrying a bold Total row header
                        // for the last total row. For deeper levels it nests one empty bordered
                        // header per extra grouping, so that row has as many row-header cells as
                        // the grouped rows. With one grouping the member simply holds a leaf.
                        if (_SOPaymentDetails[0].GroupingExists == true && _SOPaymentDetails[0].PDFReport == true)
                        {
                            strTablixRowHierarchy = strTablixRowHierarchy + @"<TablixMember>
                                    <TablixHeader>
                                      <Size>" + valueOfRowHeight.ToString() + @"in</Size>
                                      <CellContents>
                                        <Textbox Name=""Textbox15"">
                                          <CanGrow>true</CanGrow>
                                          <KeepTogether>true</KeepTogether>
                                          <Paragraphs>
                                            <Paragraph>
                                              <TextRuns>
                                                <TextRun>
                                                  <Value>Total</Value>
                                                  <Style>
                                                    <FontWeight>Bold</FontWeight>
                                                  </Style>
                                                </TextRun>
                                              </TextRuns>
                                              <Style>
                                                <TextAlign>Left</TextAlign>
                                              </Style>
                                            </Paragraph>
                                          </Paragraphs>
                                          <rd:DefaultName>Textbox15</rd:DefaultName>
                                          <Style>
                                            <Border>
                                              <Style>Solid</Style>
                                            </Border>
                                            <TopBorder>
                                              <Color>Black</Color>
                                              <Style>Solid</Style>
                                              <Width>1pt</Width>
                                            </TopBorder>
                                            <BottomBorder>
                                              <Color>Black</Color>
                                              <Style>Solid</Style>
                                              <Width>1pt</Width>
                                            </BottomBorder>
                                            <LeftBorder>
                                              <Color>Black</Color>
                                              <Style>Solid</Style>
                                              <Width>1pt</Width>
                                            </LeftBorder>
                                            <RightBorder>
                                              <Color>Black</Color>
                                              <Style>Solid</Style>
                                              <Width>1pt</Width>
                                            </RightBorder>
                                            <PaddingLeft>2pt</PaddingLeft>
                                            <PaddingRight>2pt</PaddingRight>
                                            <PaddingTop>2pt</PaddingTop>
                                            <PaddingBottom>2pt</PaddingBottom>
                                          </Style>
                                        </Textbox>
                                      </CellContents>
                                    </TablixHeader>
                                    <TablixMembers>";


                            // Trace with two groupings: j = 1 adds an empty header and opens its
                            // members; j becomes 2, equal to Count, so a leaf closes it along with
                            // the Total member. With more levels, the else branch opens a further
                            // header captioned with groupings[j].groupingField before the loop
                            // continues.
                            if (groupings.Count > 1)
                            {
                                for(int j = 1;j<groupings.Count;)
                                {
                                    strTablixRowHierarchy += "<TablixMember>";
                                    strTablixRowHierarchy += "<TablixHeader>";
                                    strTablixRowHierarchy = strTablixRowHierarchy + @"<Size>" + valueOfRowHeight.ToString() + @"in</Size>
                                                            <CellContents>
                                     ";
                                    strTablixRowHierarchy+= GenerateEmptyTextBox("TEXTBOX_", groupings[j].groupingField, "", false, null) ;
                                    strTablixRowHierarchy += "</CellContents>";
                                    strTablixRowHierarchy+= "</TablixHeader>";
                                    strTablixRowHierarchy+= "<TablixMembers>";
                                    j++;
                                    if(j==groupings.Count)
                                    {
                                        strTablixRowHierarchy+= "<TablixMember/>";
                                        strTablixRowHierarchy+= "</TablixMembers>";
                                        strTablixRowHierarchy+= "</TablixMember>";
                                        strTablixRowHierarchy+= "</TablixMembers>";
                                        strTablixRowHierarchy+= "</TablixMember>";
                                    }
                                    else
                                    {
                                        strTablixRowHierarchy+= "<TablixMember>";
                                        strTablixRowHierarchy+= "<TablixHeader>";
                                        strTablixRowHierarchy = strTablixRowHierarchy + @"<Size>" + valueOfRowHeight.ToString() + @"in</Size>
                                                            <CellContents>
                                     ";
                                        strTablixRowHierarchy += GenerateTextBox("TEXTBOX_", groupings[j].groupingField, "", false, null);
                                        strTablixRowHierarchy += "</CellContents>";
                                        strTablixRowHierarchy+= "</TablixHeader>";
                                        strTablixRowHierarchy+= "<TablixMembers>";
                                    }
                                }
                            }
                            else
                            {
                                strTablixRowHierarchy = strTablixRowHierarchy + @"<TablixMember />
                                    </TablixMembers>
                                  </TablixMember>";
                            }
                        }
                        else
                        {
                            // Flat output: a static leaf member for the single grand-total row,
                            // placed after the Details group. Together with the caption leaf and
                            // the Details group, this gives three leaves for the three rows.
                            strTablixRowHierarchy = strTablixRowHierarchy + @"
                                                 <TablixMember/>
                                                  ";
                        }




                        // Closes the top-level members and the row hierarchy. After this the
                        // Tablix only needs its placement.
                        strTablixRowHierarchy += @"</TablixMembers>
                                </TablixRowHierarchy>
                                            ";

                        strTable += strTablixRowHierarchy.ToString();

                        // PDF tables repeat column and row headers on every page and sit at Top
                        // 2.80008 in, below the label rows. The other layout sits at 3.75196 in,
                        // spans 29.4685 in and adds a left border.
                        if (_SOPaymentDetails[0].PDFReport == true)
                        {
                            strTable = strTable + @"
                            <RepeatColumnHeaders>true</RepeatColumnHeaders> 
                            <RepeatRowHeaders>true</RepeatRowHeaders> 
                            <Top>2.80008in</Top>
                            <Left>0.04921in</Left>
                            <Height>0.71958in</Height>
                            <Width>10.15107in</Width>
                            <Style>
                              <Border>
                            <Style>None</Style>
                            </Border>
                            </Style>
                         </Tablix>";
                            
                        }
                        else
                        {
                            strTable = strTable + @"
                                             <Top>3.75196in</Top>
                                              <Height>0.73958in</Height>
                                              <Width>29.4685in</Width>
                                              <Style>
                                                <Border>
                                                  <Style>None</Style>
                                                </Border>
                                                <LeftBorder>
                                                  <Color>Black</Color>
                                                  <Style>Solid</Style>
                                                  <Width>1pt</Width>
                                                </LeftBorder>
                                              </Style>
                                            </Tablix>";
                        }

                    }
                } 
                
                Global.getInstance("").Log("GenerateTable", "END", Global.getInstance("").serializeToJSON(strTable), DateTime.Now);
                return strTable;
            }
            catch (Exception ex )
            {
                Global.getInstance("").Log("GenerateTable", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }
        }


        /// <summary>
        /// Builds a SortExpressions block from the first table's columns, with one expression per
        /// column in column order. It adds a Descending direction only when the column asks for it,
        /// leaving the others at the markup's default ascending order. Returns "" when that table
        /// has no columns, and the exception message on failure.
        /// </summary>
        private static string GetSortingDetails(ReportBuilder reportBuilder)
        {
            try
            {
                ReportTable[] tables = reportBuilder.Body.ReportControlItems.ReportTable;
                ReportColumns[] columns = reportBuilder.Body.ReportControlItems.ReportTable[0].ReportDataColumns;
                ReportTextBoxControl currentColumn = new ReportTextBoxControl();


                if (columns == null)
                    return "";

                string strHeader = @" <SortExpressions>";
                for (int i = 0; i < columns.Length; i++)
                {
                    currentColumn = columns[i].ColumnCell;
                    strHeader = strHeader + @"<SortExpression><Value>=Fields!" + currentColumn.Name + @".Value</Value>";

					if (columns[i].SortDirection == ReportSort.Descending)
                    strHeader = strHeader + @"<Direction>Descending</Direction>";
                    strHeader = strHeader + @"</SortExpression>";
                }
                strHeader = strHeader + @"</SortExpressions>";

                return strHeader;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Builds the detail row, with one cell per column that survives the skip tests. Columns
        /// whose name occurs in expressions[0].expressionData, or that are exactly "NetAmount", go
        /// to GenerateTextBox with isFieldValue false; for this prefix that yields a Sum(CDec(...))
        /// or the NetAmount expression. Every other column shows its plain field value.
        /// </summary>
        private static string GenerateTableRow(ReportBuilder reportBuilder, ReportTable table)
        {
            Boolean skipColumn;
            ReportTextBoxControl currentColumn;
            ReportScale posCurrentSize;
            ReportDimensions posCurrentPadding;


            try
            {
                Global.getInstance("").Log("GenerateTableRow", "START", "Params: ReportBuilder & Table", DateTime.Now);
                skipColumn = false;
                ReportColumns[] columns = table.ReportDataColumns;

                currentColumn = new ReportTextBoxControl();
                posCurrentSize = currentColumn.Size;
                posCurrentPadding = new ReportDimensions { Default = 0 };

                if (columns == null)
                    return "";


                // Detail and total rows are 0.23958 in high; the caption row uses 0.23 in.
                string strTableRow = @"
                <TablixRow> 
                    <Height>0.23958in</Height> 
                    <TablixCells>";
                for (int column = 0; column < columns.Length; column++)
                {
                    skipColumn = false;
                    currentColumn = columns[column].ColumnCell;
                    posCurrentPadding = currentColumn.Padding;
                    // PDF output drops a column whose HeaderText equals some groupingFields
                    // entry's groupingFieldValue with spaces removed (case-sensitive), or matches
                    // a groupingFieldsFirstTxtBoxes value ignoring case. The second test sits
                    // inside the loop, so it runs only while groupingFields has entries. Example:
                    // a grouping value "Branch Name" drops a column headed "BranchName".
                    if (_SOPaymentDetails[0].PDFReport == true)
                    {
                        foreach (var item in _SOPaymentDetails[0].groupingFields)
                        {
                            if (columns[column].HeaderText == item.groupingFieldValue.Replace(" ", ""))
                            {
                                skipColumn = true;
                                break;
                            }
                            else
                            {
                                // Find returns the first entry whose value matches the header
                                // ignoring case, or null. The IsNullOrEmpty check keeps an entry
                                // with an empty value from dropping a column.
                                Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                                if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                                {
                                    skipColumn = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Non-PDF output drops only the columns listed in
                        // groupingFieldsFirstTxtBoxes, compared ignoring case; grouping fields
                        // stay as ordinary columns.
                        Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                        if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                        {
                            skipColumn = true;
                        }
                        else
                        {
                            skipColumn = false;
                        }
                    }

                    if (skipColumn !=true)
                    {
                        // Contains is a substring test on the expression text, so a column whose
                        // name occurs inside a longer identifier also matches. With expressionData
                        // "=Sum(Fields!GrossAmount.Value)", a column named Amount is treated as an
                        // expression column. The NetAmount comparison here is case-sensitive, and
                        // expressions needs at least one element.
                        if(_SOPaymentDetails[0].expressions[0].expressionData.Contains(columns[column].HeaderText) || columns[column].HeaderText.Equals("NetAmount"))
                        {
                            strTableRow = strTableRow + @"
                        <TablixCell> 
                            <CellContents> 
                                " + GenerateTextBox("txtCell_" + table.ReportName + "_", currentColumn.Name, "", false, posCurrentPadding) + @" 
                            </CellContents> 
                        </TablixCell>";
                        }
                        else
                        {
                            // Plain columns show =Fields!<name>.Value in a textbox named
                            // txtCell_<table>_<column>, which keeps names distinct per table.
                            strTableRow = strTableRow + @"
                        <TablixCell> 
                            <CellContents> 
                                " + GenerateTextBox("txtCell_" + table.ReportName + "_", currentColumn.Name, "", true, posCurrentPadding) + @" 
                            </CellContents> 
                        </TablixCell>";
                        }
                         
                    }
                }
                strTableRow = strTableRow + @"
                    </TablixCells>
                </TablixRow>";

                Global.getInstance("").Log("GenerateTableRow", "END", "strTableRow: " + Global.getInstance("").serializeToJSON(strTableRow), DateTime.Now);

                return strTableRow;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTableRow", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }
        }

        /// <summary>
        /// Builds one total row. Expression columns use the
        /// txtCell_ExpressionsCell_&lt;skip&gt;&lt;table&gt;_ prefix, which makes GenerateTextBox
        /// sum the field or use the NetAmount expression. When skip is 1 or more, the first other
        /// kept column is labelled Total/&lt;groupings[skip-1].groupingField&gt;, and the remaining
        /// cells are empty bordered boxes. Skip 0 gives no label and lets groupings be null.
        /// Including skip in the names keeps textbox names distinct between the several total rows
        /// of one table.
        /// </summary>
        private static string GenerateTableRowTotal(ReportBuilder reportBuilder, ReportTable table, List<Grouping> groupings,int skip)
        {
            Boolean skipColumn;
            List<string> finalGroupings;
            ReportTextBoxControl currentColumn;
            ReportScale posCurrentSize;
            ReportDimensions posCurrentPadding;
            try
            {
                Global.getInstance("").Log("GenerateTableRowTotal", "START", "Params: same as table and reportBuilder", DateTime.Now);
                skipColumn = false;
                finalGroupings = new List<string>();
                ReportColumns[] columns = table.ReportDataColumns;

                currentColumn = new ReportTextBoxControl();
                posCurrentSize = currentColumn.Size;
                posCurrentPadding = new ReportDimensions();

                if (columns == null)
                    return "";
                int countForTotalCost = 0;
                string strTableRow = @"
                <TablixRow> 
                    <Height>0.23958in</Height> 
                    <TablixCells>";
                for (int column = 0; column < columns.Length; column++)
                {
                    skipColumn = false;
                    currentColumn = columns[column].ColumnCell;
                    posCurrentPadding = currentColumn.Padding;


                    // Grouping columns are dropped only when grouping is active in PDF output;
                    // otherwise only the groupingFieldsFirstTxtBoxes columns are dropped.
                    if (_SOPaymentDetails[0].GroupingExists == true && _SOPaymentDetails[0].PDFReport == true)
                    {
                        foreach (var item in _SOPaymentDetails[0].groupingFields)
                        {
                            if (columns[column].HeaderText == item.groupingFieldValue.Replace(" ", ""))
                            {
                                skipColumn = true;
                                break;
                            }
                            else
                            {
                                Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                                if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                                {
                                    skipColumn = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                        if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                        {
                            skipColumn = true;
                        }
                        else
                        {
                            skipColumn = false;
                        }
                    }
                    if (skipColumn != true)
                    {
                        // Unlike the detail row, NetAmount is matched here ignoring case.
                        if (_SOPaymentDetails[0].expressions[0].expressionData.Contains(columns[column].HeaderText) || columns[column].HeaderText.ToLower().Equals("netamount"))
                        {
                            strTableRow = strTableRow + @"
                        <TablixCell> 
                            <CellContents> 
                                " + GenerateTextBox("txtCell_ExpressionsCell_" + skip+table.ReportName+"_", currentColumn.Name, "", false, posCurrentPadding) + @" 
                            </CellContents> 
                        </TablixCell>";
                        }
                        else if(skip >=1 && countForTotalCost == 0)
                        {
                            countForTotalCost++;
                            strTableRow+= @"
                                    <TablixCell>
                                        <CellContents>"+GenerateTotalTextBox("total_per_",groupings[skip-1].groupingField,"",false,null)+@"</CellContents>
                                      </TablixCell>";
                        }
                        else
                        {
                            // Empty cells are named ExpressionsCell_Empty_<skip>_<column>, so the
                            // same column index in another total row still gets a different name.
                            strTableRow = strTableRow + @"
                                <TablixCell> 
                                        <CellContents> 
                                        <Textbox Name=""ExpressionsCell_Empty_"+skip+@"_"+column+@""">
                                                <CanGrow>true</CanGrow>
                                                <KeepTogether>true</KeepTogether>
                                                <Paragraphs>
                                                  <Paragraph>
                                                    <TextRuns>
                                                      <TextRun>
                                                        <Value />
                                                        <Style />
                                                      </TextRun>
                                                    </TextRuns>
                                                    <Style>
                                                      <TextAlign>Right</TextAlign>
                                                    </Style>
                                                  </Paragraph>
                                                </Paragraphs>
                                                <rd:DefaultName>ExpressionsCell_Empty_" + column + @"</rd:DefaultName>
                                                <Style>
                                                  <Border>
                                                    <Style>None</Style>
                                                  </Border>
                                                  <TopBorder>
                                                    <Color>Black</Color>
                                                    <Style>Solid</Style>
                                                    <Width>1pt</Width>
                                                  </TopBorder>
                                                  <BottomBorder>
                                                    <Color>Black</Color>
                                                    <Style>Solid</Style>
                                                    <Width>1pt</Width>
                                                  </BottomBorder>
                                                  <RightBorder>
                                                    <Color>Black</Color>
                                                    <Style>Solid</Style>
                                                    <Width>1pt</Width>
                                                  </RightBorder>
                                                  <PaddingLeft>2pt</PaddingLeft>
                                                  <PaddingRight>2pt</PaddingRight>
                                                  <PaddingTop>2pt</PaddingTop>
                                                  <PaddingBottom>2pt</PaddingBottom>
                                                </Style>
                                       </Textbox>
                            </CellContents> 
                        </TablixCell>";
                        }                        

                    }
                }
                strTableRow = strTableRow + @"
                    </TablixCells>
                </TablixRow>";

                Global.getInstance("").Log("GenerateTableRowTotal", "END", Global.getInstance("").serializeToJSON(strTableRow), DateTime.Now);

                return strTableRow;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTableRowTotal", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }
        }

        /// <summary>
        /// Row placed after the per-level totals in grouped PDF output. Expression columns are
        /// summed through the txtCell_ExpressionsCell_Date_ prefix, and every other kept column is
        /// an empty bordered cell with no label. Its skip test always checks groupingFields,
        /// whatever PDFReport says; the extra braces only form a block.
        /// </summary>
        private static string GenerateTableRowForFinalGroupingField(ReportBuilder reportBuilder, ReportTable table)
        {
            Boolean skipColumn;
            List<string> finalGroupings;
            ReportTextBoxControl currentColumn;
            ReportScale posCurrentSize;
            ReportDimensions posCurrentPadding;
            try
            {
                skipColumn = false;
                finalGroupings = new List<string>();
                ReportColumns[] columns = table.ReportDataColumns;

                currentColumn = new ReportTextBoxControl();
                posCurrentSize = currentColumn.Size;
                posCurrentPadding = new ReportDimensions();
                if (columns == null)
                    return "";


                string strTableRow = @"
                <TablixRow> 
                    <Height>0.23958in</Height> 
                    <TablixCells>";
                for (int column = 0; column < columns.Length; column++)
                {
                    skipColumn = false;
                    currentColumn = columns[column].ColumnCell;
                    posCurrentPadding = currentColumn.Padding;
                    {
                        foreach (var item in _SOPaymentDetails[0].groupingFields)
                        {
                            if (columns[column].HeaderText == item.groupingFieldValue.Replace(" ", ""))
                            {
                                skipColumn = true;
                                break;
                            }
                            else
                            {
                                Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                                if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                                {
                                    skipColumn = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (skipColumn != true)
                    {
                        if(_SOPaymentDetails[0].expressions[0].expressionData.Contains(columns[column].HeaderText) || columns[column].HeaderText.Equals("NetAmount"))
                        {
                            strTableRow = strTableRow + @"
                        <TablixCell> 
                            <CellContents> 
                                " + GenerateTextBox("txtCell_ExpressionsCell_Date_" + table.ReportName + "_", currentColumn.Name, "", false, posCurrentPadding) + @" 
                            </CellContents> 
                        </TablixCell>";
                        }
                        else
                        {
                            // Names here are ExpressionsCell_Empty_<column>, without the skip part
                            // used by GenerateTableRowTotal, so they do not collide with that
                            // method's names.
                            strTableRow = strTableRow + @"
                        <TablixCell> 
                            <CellContents> 
                                        <Textbox Name=""ExpressionsCell_Empty_"+column+@""">
                                            <CanGrow>true</CanGrow>
                                            <KeepTogether>true</KeepTogether>
                                            <Paragraphs>
                                              <Paragraph>
                                                <TextRuns>
                                                  <TextRun>
                                                    <Value />
                                                    <Style />
                                                  </TextRun>
                                                </TextRuns>
                                                <Style>
                                                  <TextAlign>Right</TextAlign>
                                                </Style>
                                              </Paragraph>
                                            </Paragraphs>
                                            <rd:DefaultName>ExpressionsCell_Empty_" + column + @"</rd:DefaultName>
                                            <Style>
                                              <Border>
                                                <Style>None</Style>
                                              </Border>
                                              <TopBorder>
                                                <Color>Black</Color>
                                                <Style>Solid</Style>
                                                <Width>1pt</Width>
                                              </TopBorder>
                                              <BottomBorder>
                                                <Color>Black</Color>
                                                <Style>Solid</Style>
                                                <Width>1pt</Width>
                                              </BottomBorder>
                                              <RightBorder>
                                                <Color>Black</Color>
                                                <Style>Solid</Style>
                                                <Width>1pt</Width>
                                              </RightBorder>
                                              <PaddingLeft>2pt</PaddingLeft>
                                              <PaddingRight>2pt</PaddingRight>
                                              <PaddingTop>2pt</PaddingTop>
                                              <PaddingBottom>2pt</PaddingBottom>
                                            </Style>
                                          </Textbox>
                            </CellContents> 
                        </TablixCell>";
                        }
                         

                    }
                }
                strTableRow = strTableRow + @"
                    </TablixCells>
                </TablixRow>";
                Global.getInstance("").Log("GenerateTableRowForFinalGroupingField", "END", Global.getInstance("").serializeToJSON(strTableRow), DateTime.Now);

                return strTableRow;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTableRowForFinalGroupingField", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }
        }

        /// <summary>
        /// Total row labelled Total/Branch. GetSpecificTotalCount counts every kept column,
        /// expression columns included, and the label goes into a cell only when that count is 1,
        /// that is, only if the first kept column is not an expression column. Example: if the
        /// first kept column is Amount and matches the expression, the counter is 1 there, the next
        /// plain column sees 2, and no label is written.
        /// </summary>
        private static string GenerateTableRowTotalForBranch(ReportBuilder reportBuilder, ReportTable table)
        {
            Boolean skipColumn;
            List<string> finalGroupings;
            int GetSpecificTotalCount;
            ReportTextBoxControl currentColumn;
            ReportScale posCurrentSize;
            ReportDimensions posCurrentPadding;

            try
            {
                Global.getInstance("").Log("GenerateTableRowTotalForBranch", "START", "Params: Table and ReportBuilder", DateTime.Now);
                skipColumn = false;
                finalGroupings = new List<string>();
                GetSpecificTotalCount = 0;
                ReportColumns[] columns = table.ReportDataColumns;

                currentColumn = new ReportTextBoxControl();
                posCurrentSize = currentColumn.Size;
                posCurrentPadding = new ReportDimensions();
                if (columns == null)
                    return "";


                string strTableRow = @"
                <TablixRow> 
                    <Height>0.23958in</Height> 
                    <TablixCells>";
                for (int column = 0; column < columns.Length; column++)
                {


                    currentColumn = columns[column].ColumnCell;
                    posCurrentPadding = currentColumn.Padding;
                    skipColumn = false;
                    {
                        foreach (var item in _SOPaymentDetails[0].groupingFields)
                        {
                            if (columns[column].HeaderText == item.groupingFieldValue.Replace(" ", ""))
                            {
                                skipColumn = true;
                                break;
                            }
                            else
                            {
                                Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                                if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                                {
                                    skipColumn = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (skipColumn != true)
                    {
                        GetSpecificTotalCount = GetSpecificTotalCount + 1;
                        if(_SOPaymentDetails[0].expressions[0].expressionData.Contains(columns[column].HeaderText) || columns[column].HeaderText.Equals("NetAmount"))
                        {
                            strTableRow = strTableRow + @"
                        <TablixCell> 
                            <CellContents> 
                                " + GenerateTextBox("txtCell_ExpressionsCell_Branch_" + table.ReportName + "_", currentColumn.Name, "", false, posCurrentPadding) + @" 
                            </CellContents> 
                        </TablixCell>";
                        }
                        else if (GetSpecificTotalCount == 1)
                        {
                            strTableRow = strTableRow + @"
                                    <TablixCell>
                                        <CellContents>
                                          <Textbox Name=""Textbox72TotalPerBranch"">
                                            <CanGrow>true</CanGrow>
                                            <KeepTogether>true</KeepTogether>
                                            <Paragraphs>
                                              <Paragraph>
                                                <TextRuns>
                                                  <TextRun>
                                                    <Value>Total/Branch</Value>
                                                    <Style>
                                                      <FontWeight>Bold</FontWeight>
                                                    </Style>
                                                  </TextRun>
                                                </TextRuns>
                                                <Style>
                                                  <TextAlign>Right</TextAlign>
                                                </Style>
                                              </Paragraph>
                                            </Paragraphs>
                                            <rd:DefaultName> Textbox72TotalPerBranch</rd:DefaultName>
                                            <Style>
                                              <Border>
                                                <Style>None</Style>
                                              </Border>
                                              <TopBorder>
                                                <Style>Solid</Style>
                                              </TopBorder>
                                              <BottomBorder>
                                                <Style>Solid</Style>
                                              </BottomBorder>
                                              <RightBorder>
                                                <Style>Solid</Style>
                                              </RightBorder>
                                              <PaddingLeft>2pt</PaddingLeft>
                                              <PaddingRight>2pt</PaddingRight>
                                              <PaddingTop>2pt</PaddingTop>
                                              <PaddingBottom>2pt</PaddingBottom>
                                            </Style>
                                          </Textbox>
                                        </CellContents>
                                      </TablixCell>";
                        }
                        else
                        {
                            strTableRow = strTableRow + @"
                        <TablixCell> 
                            <CellContents> 
                                    <Textbox Name=""ExpressionsCell_Empty_Branch_" + column + @""">
                                            <CanGrow>true</CanGrow>
                                            <KeepTogether>true</KeepTogether>
                                            <Paragraphs>
                                              <Paragraph>
                                                <TextRuns>
                                                  <TextRun>
                                                    <Value />
                                                    <Style />
                                                  </TextRun>
                                                </TextRuns>
                                                <Style>
                                                  <TextAlign>Right</TextAlign>
                                                </Style>
                                              </Paragraph>
                                            </Paragraphs>
                                            <rd:DefaultName>ExpressionsCell_Empty_Branch" + column + @"</rd:DefaultName>
                                            <Style>
                                              <Border>
                                                <Style>None</Style>
                                              </Border>
                                              <TopBorder>
                                                <Color>Black</Color>
                                                <Style>Solid</Style>
                                                <Width>1pt</Width>
                                              </TopBorder>
                                              <BottomBorder>
                                                <Color>Black</Color>
                                                <Style>Solid</Style>
                                                <Width>1pt</Width>
                                              </BottomBorder>
                                              <RightBorder>
                                                <Color>Black</Color>
                                                <Style>Solid</Style>
                                                <Width>1pt</Width>
                                              </RightBorder>
                                              <PaddingLeft>2pt</PaddingLeft>
                                              <PaddingRight>2pt</PaddingRight>
                                              <PaddingTop>2pt</PaddingTop>
                                              <PaddingBottom>2pt</PaddingBottom>
                                            </Style>
                                          </Textbox>
                            </CellContents> 
                        </TablixCell>";
                        }
                    }
                }
                strTableRow = strTableRow + @"
                    </TablixCells>
                </TablixRow>";
                Global.getInstance("").Log("GenerateTableRowTotalForBranch", "END", Global.getInstance("").serializeToJSON(strTableRow), DateTime.Now);

                return strTableRow;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTableRowTotalForBranch", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }
        }

        /// <summary>
        /// Builds the caption row from _columnHeaderNames, with one bold, centred WhiteSmoke cell
        /// per caption. PDF output drops a caption equal to some groupingField with spaces removed,
        /// or one whose same-position table column matches groupingFieldsFirstTxtBoxes. Other
        /// output keeps every caption.
        /// </summary>
        private static string GenerateTableHeaderRow(ReportBuilder reportBuilder, ReportTable table)
        {
            Boolean skipColumn;

            ReportTextBoxControl currentColumn;
            ReportDimensions padding;

            try
            {
                Global.getInstance("").Log("GenerateTableHeaderRow", "START", "Parmas : same For Table and reportBuilder ", DateTime.Now);
                skipColumn = false;
                ReportColumns[] columns = table.ReportDataColumns;
                currentColumn = new ReportTextBoxControl();
                padding = new ReportDimensions();
                if (columns == null)
                    return "";

                string strTableRow = @"
              <TablixRow> 
                <Height>0.23in</Height> 
                 <TablixCells>";
                // The loop runs over the caption list, but the inner test reads columns[column],
                // so captions must come in the table's column order. A longer caption list makes
                // that index throw, and the method then returns the exception message.
                for (int column = 0; column < _columnHeaderNames.Count; column++)
                {


                    skipColumn = false;
                    if(_SOPaymentDetails[0].PDFReport ==true)
                    {
                        foreach (var item in _SOPaymentDetails[0].groupingFields)
                        {
                            // This test compares captions with groupingField, the display name,
                            // whereas the row builders compare HeaderText with groupingFieldValue.
                            if (_columnHeaderNames[column].HeaderColumns == item.groupingField.Replace(" ", ""))
                            {
                                skipColumn = true;
                                break;
                            }
                            else
                            {
                                Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                                if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                                {
                                    skipColumn = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        skipColumn = false;
                    }
                    
                    if (skipColumn != true)
                    {
                        // Captions are written as literal text (isFieldValue false). The textbox
                        // name is txtHeader_<table>_ followed by the caption with spaces removed.
                        strTableRow = strTableRow + @"
                    <TablixCell> 
                      <CellContents> 
                       " + GenerateTextBoxHeaderColumnHeaders("txtHeader_" + table.ReportName + "_", _columnHeaderNames[column].HeaderColumns, "", false, null) + @" 
                      </CellContents> 
                    </TablixCell>";
                    }

                } 
                strTableRow = strTableRow + @"
               </TablixCells>
            </TablixRow>";

                Global.getInstance("").Log("GenerateTableHeaderRow", "END", Global.getInstance("").serializeToJSON(strTableRow), DateTime.Now);
                return strTableRow;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTableHeaderRow", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }
        }

        /// <summary>
        /// Writes one TablixColumn per caption kept by the skip tests. PDF output shares totalWidth
        /// evenly across all captions, skipped ones included; other output uses a fixed 2.5 in per
        /// column.
        /// </summary>
        private static string GetTableColumns(ReportBuilder reportBuilder, ReportTable table)
        {
            float columnWidth;
            bool skipColumn;
            string strCoumnHeaders;
            int totalColumnsPerReport;
            ReportTextBoxControl currentColumn;
            try
            {
                Global.getInstance("").Log("GetTableColumns", "START", "Same Params for table and reportBuilder", DateTime.Now);

                columnWidth = 0;
                skipColumn = false;
                 
                ReportColumns[] columns = table.ReportDataColumns;
                currentColumn = new ReportTextBoxControl();

                if (columns == null)
                {
                    Global.getInstance("").Log("GetTableColumns", "END", "Columns are null", DateTime.Now);
                    return "";
                }
                

                strCoumnHeaders = "";
                strCoumnHeaders = @" 
                                    <TablixColumns>";



                Global.getInstance("").Log("GetTableColumns", "Process", "Processing to create the tablix Column Heirarchy ", DateTime.Now);
                totalColumnsPerReport = _columnHeaderNames.Count;
                // Worked numbers: totalWidth 10 with 8 captions gives 1.25 in per column. If two
                // of them are skipped as grouping fields, the six written columns cover 7.5 in.
                // With no captions the division yields infinity, but the loop then writes no
                // columns.
                columnWidth = (float)(totalWidth / Convert.ToDouble(totalColumnsPerReport));
                for (int column = 0; column < _columnHeaderNames.Count; column++)
                {

                    skipColumn = false;
                    // Reads columns[column] for every caption in every mode, so the column array
                    // must be at least as long as the caption list.
                    currentColumn = columns[column].ColumnCell;
                    if (_SOPaymentDetails[0].PDFReport == true)
                    {
                        foreach (var item in _SOPaymentDetails[0].groupingFields)
                        {
                            if (_columnHeaderNames[column].HeaderColumns == item.groupingField.Replace(" ", ""))
                            {
                                skipColumn = true;
                                break;
                            }
                            else
                            {
                                Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                                if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                                {
                                    skipColumn = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                        if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                        {
                            skipColumn = true;
                        }
                        else
                        {
                            skipColumn = false;
                        }
                    }
                    if (skipColumn != true)
                    {
                        if (_SOPaymentDetails[0].PDFReport == true)
                        {
                            string columnHeader = _columnHeaderNames[column].HeaderColumns.Replace(" ", "");
                            strCoumnHeaders = strCoumnHeaders + @"
                                     <TablixColumn> 
                                        <Width>" + columnWidth + @"in</Width>  
                                     </TablixColumn>";
                        }
                        else
                        {
                            strCoumnHeaders = strCoumnHeaders + @"
                                     <TablixColumn> 
                                        <Width>2.5in</Width>  
                                     </TablixColumn>";
                        }
                    }
                    
                }

                strCoumnHeaders = strCoumnHeaders + @"
            </TablixColumns>";

                Global.getInstance("").Log("GetTableColumns", "END", "strColumnHeirarchy: " + Global.getInstance("").serializeToJSON(strCoumnHeaders), DateTime.Now);
                return strCoumnHeaders;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GetTableColumns", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }
        }

        /// <summary>
        /// Writes one column-hierarchy member per column that survives the same tests as
        /// GenerateTableRow, so the members pair with that row's cells. A reportLap above 1 adds
        /// the hideFromReport list on top of the visibility parameters. An exception for one
        /// column, such as a null visbilityColumns or hideFromReport list, is swallowed by the
        /// inner catch, and that column gets no member.
        /// </summary>
        private static string GetTableColumnHeirarchy(ReportBuilder reportBuilder, ReportTable table)
        {
            bool skipColumn;

              
            try
            {
                Global.getInstance("").Log("GetTableColumnHeirarchy", "START", "Table, reportBuilder (same inputs) ", DateTime.Now);
                skipColumn = false;
                ReportColumns[] columns = table.ReportDataColumns;


                if (columns == null)
                    return "";
                string strColumnHeirarchy = @" 
            <TablixColumnHierarchy> 
                <TablixMembers>";
                for (int column = 0; column < columns.Length; column++)
                {
                    skipColumn = false;
                    if (_SOPaymentDetails[0].PDFReport == true)
                    {
                        foreach (var item in _SOPaymentDetails[0].groupingFields)
                        {
                            if (columns[column].HeaderText == item.groupingFieldValue.Replace(" ", ""))
                            {
                                skipColumn = true;

                                break;
                            }
                            else
                            {
                                Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                                if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                                {
                                    skipColumn = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        Grouping exists = _SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Find(v => v.groupingFieldValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                        if (exists != null && !string.IsNullOrEmpty(exists.groupingFieldValue))
                        {
                            skipColumn = true;
                        }
                        else
                        {
                            skipColumn = false;
                        }
                    }
                    if (skipColumn != true)
                    { 
                        try
                        {
                            // Worked cases for reportLap above 1: a column in hideFromReport is
                            // always hidden, whether or not it also has a visibility parameter. A
                            // column only in visbilityColumns follows its parameter. Any other
                            // column gets a plain member.
                            if (_SOPaymentDetails[0].reportLap > 1)
                            {
                                var SOColumns = _SOPaymentDetails[0].visbilityColumns.Find(x => x.Visibilty.ToLower().Equals(columns[column].HeaderText.ToLower()));
                                var hideColumns = _SOPaymentDetails[0].hideFromReport.Find(x => x.ColumnValue.ToLower().Equals(columns[column].HeaderText.ToLower()));
                                if (SOColumns != null && !string.IsNullOrEmpty(SOColumns.Visibilty))
                                {

                                    if (hideColumns != null && !string.IsNullOrEmpty(hideColumns.ColumnValue))
                                    {
                                        strColumnHeirarchy = strColumnHeirarchy + @"
                                            <TablixMember><Visibility><Hidden>=IIF((Fields!" + columns[column].HeaderText + @".Value=""""), True, True)</Hidden>
                                                </Visibility>
                                            </TablixMember>";
                                    }
                                    else
                                    {
                                        strColumnHeirarchy = strColumnHeirarchy + @"
                                            <TablixMember>
                                                        <Visibility><Hidden>= iif(UCase(Parameters!" + SOColumns.Visibilty + @"ColumnVisibility.Value )= ""TRUE"", false,true)</Hidden>                    
                                                        </Visibility>
                                            </TablixMember>
                                        ";
                                    }
                                }
                                else if (hideColumns != null && !string.IsNullOrEmpty(hideColumns.ColumnValue))
                                {
                                    strColumnHeirarchy = strColumnHeirarchy + @"
                                            <TablixMember><Visibility><Hidden>=IIF((Fields!" + columns[column].HeaderText + @".Value=""""), True, True)</Hidden>
                                                </Visibility>
                                            </TablixMember>";
                                }
                                else
                                {
                                    strColumnHeirarchy = strColumnHeirarchy + @"
                                                                <TablixMember />";
                                }
                            }

                            else
                            {
                                // With reportLap 1 or less the hide list is not consulted; only
                                // the visibility parameters apply.
                                var SOColumns = _SOPaymentDetails[0].visbilityColumns.Find(x => x.Visibilty.ToLower().Equals(columns[column].HeaderText.ToLower()));
                                if (SOColumns != null && !string.IsNullOrEmpty(SOColumns.Visibilty))
                                {

                                    strColumnHeirarchy = strColumnHeirarchy + @"
                                            <TablixMember>
                                                        <Visibility><Hidden>= iif(UCase(Parameters!" + SOColumns.Visibilty + @"ColumnVisibility.Value )= ""TRUE"", false,true)</Hidden>                    
                                                        </Visibility>
                                            </TablixMember>
                                        ";
                                }
                                else
                                {
                                    strColumnHeirarchy = strColumnHeirarchy + @"
                            <TablixMember />";
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }


                    }

                }
                strColumnHeirarchy = strColumnHeirarchy + @"
              </TablixMembers> 
        </TablixColumnHierarchy>";

                Global.getInstance("").Log("GetTableColumnHeirarchy", "END", "strColumnHeirarchy" + Global.getInstance("").serializeToJSON(strColumnHeirarchy), DateTime.Now);

                return strColumnHeirarchy;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GetTableColumnHeirarchy", "Exception", "ERROR" + ex.Message, DateTime.Now);
                return ex.Message;

            }

        }

        /// <summary>
        /// Header-style textbox: bold, centred, bordered on all four sides, with a WhiteSmoke
        /// background. isFieldValue true writes =Fields!&lt;name&gt;.Value; false writes the name
        /// as literal text. The Name attribute drops spaces from strName, while rd:DefaultName
        /// keeps them.
        /// </summary>
        private static string GenerateTextBoxHeaderColumnHeaders(string strControlIDPrefix, string strName, string strValueOrExpression = "", Boolean isFieldValue = true, ReportDimensions padding = null)
        {
            string strText = "";
            try
            {
                Global.getInstance("").Log("GenerateTextBoxHeader", "START", "Parameters: strControlIDPrefix: " + strControlIDPrefix + " strName: " + strName + " isFieldValue: " + isFieldValue, DateTime.Now);

                strText = @"
                    <Textbox Name=""" + strControlIDPrefix + strName.Replace(" ", "") + @"""> 
                      <CanGrow>true</CanGrow> 
                      <KeepTogether>true</KeepTogether> 
                      <Paragraphs> 
                        <Paragraph> 
                          <TextRuns> 
                            <TextRun>";
                if (isFieldValue)
                    strText += "<Value>=Fields!" + strName + ".Value</Value>";
                else
                    strText += "<Value>" + strName + "</Value>";
                strText = strText + @"
                            <Style>
                              <FontWeight>Bold</FontWeight>
                            </Style>
                            </TextRun> 
                          </TextRuns> 
                          <Style>
                            <TextAlign>Center</TextAlign>
                          </Style>
                        </Paragraph> 
                      </Paragraphs> 
                      <rd:DefaultName>" + strControlIDPrefix + strName + @"</rd:DefaultName> 
                      <Style> 
                        <Border> 
                          <Style>None</Style> 
                        </Border>
                        <TopBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </TopBorder>
                        <BottomBorder>
                              <Color>Black</Color>
                              <Style>Solid</Style>
                              <Width>1pt</Width>
                         </BottomBorder>
                         <RightBorder>
                            <Color>Black</Color>
                            <Style>Solid</Style>
                            <Width>1pt</Width>
                         </RightBorder>
                         <LeftBorder>
                            <Color>Black</Color>
                            <Style>Solid</Style>
                            <Width>1pt</Width>
                         </LeftBorder>
                         <BackgroundColor>WhiteSmoke</BackgroundColor>
                         <PaddingLeft>2pt</PaddingLeft>
                         <PaddingRight>2pt</PaddingRight>
                         <PaddingTop>2pt</PaddingTop>
                         <PaddingBottom>2pt</PaddingBottom>
                        </Style> 
                    </Textbox>";


                Global.getInstance("").Log("GenerateTextBoxHeader", "END", Global.getInstance("").serializeToJSON(strText), DateTime.Now);

                return strText;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTextBoxHeader", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }

        }

        /// <summary>
        /// Same textbox as GenerateTextBoxHeaderColumnHeaders but with a White background.
        /// GenerateTable uses it for the nested caption level of the caption row's hierarchy.
        /// </summary>
        private static string GenerateTextBoxHeader(string strControlIDPrefix, string strName, string strValueOrExpression = "", Boolean isFieldValue = true, ReportDimensions padding = null)
        {
            string strText = "";
            try
            {
                Global.getInstance("").Log("GenerateTextBoxHeader", "START", "Parameters: strControlIDPrefix: " + strControlIDPrefix + " strName: " + strName + " isFieldValue: " + isFieldValue, DateTime.Now);

                strText = @"
                    <Textbox Name=""" + strControlIDPrefix + strName.Replace(" ", "") + @"""> 
                      <CanGrow>true</CanGrow> 
                      <KeepTogether>true</KeepTogether> 
                      <Paragraphs> 
                        <Paragraph> 
                          <TextRuns> 
                            <TextRun>";
                if (isFieldValue)
                    strText += "<Value>=Fields!" + strName + ".Value</Value>";
                else
                    strText += "<Value>" + strName + "</Value>";
                strText = strText + @"
                            <Style>
                              <FontWeight>Bold</FontWeight>
                            </Style>
                            </TextRun> 
                          </TextRuns> 
                          <Style>
                            <TextAlign>Center</TextAlign>
                          </Style>
                        </Paragraph> 
                      </Paragraphs> 
                      <rd:DefaultName>" + strControlIDPrefix + strName + @"</rd:DefaultName> 
                      <Style> 
                        <Border> 
                          <Style>None</Style> 
                        </Border>
                        <TopBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </TopBorder>
                        <BottomBorder>
                              <Color>Black</Color>
                              <Style>Solid</Style>
                              <Width>1pt</Width>
                         </BottomBorder>
                         <RightBorder>
                            <Color>Black</Color>
                            <Style>Solid</Style>
                            <Width>1pt</Width>
                         </RightBorder>
                         <LeftBorder>
                            <Color>Black</Color>
                            <Style>Solid</Style>
                            <Width>1pt</Width>
                         </LeftBorder>
                         <BackgroundColor>White</BackgroundColor>
                         <PaddingLeft>2pt</PaddingLeft>
                         <PaddingRight>2pt</PaddingRight>
                         <PaddingTop>2pt</PaddingTop>
                         <PaddingBottom>2pt</PaddingBottom>
                        </Style> 
                    </Textbox>";


                Global.getInstance("").Log("GenerateTextBoxHeader", "END", Global.getInstance("").serializeToJSON(strText), DateTime.Now);

                return strText;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTextBoxHeader", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }

        }

        /// <summary>
        /// Always writes the literal text Total/&lt;strName&gt;, whatever isFieldValue says. For
        /// example, strName Branch gives Total/Branch, in a textbox named strControlIDPrefix
        /// followed by strName without spaces, such as total_per_Branch.
        /// </summary>
        private static string GenerateTotalTextBox(string strControlIDPrefix, string strName, string strValueOrExpression = "", Boolean isFieldValue = true, ReportDimensions padding = null)
        {
            string strText = "";
            try
            {
                Global.getInstance("").Log("GenerateTextBoxHeader", "START", "Parameters: strControlIDPrefix: " + strControlIDPrefix + " strName: " + strName + " isFieldValue: " + isFieldValue, DateTime.Now);

                strText = @"
                    <Textbox Name=""" + strControlIDPrefix + strName.Replace(" ", "") + @"""> 
                      <CanGrow>true</CanGrow> 
                      <KeepTogether>true</KeepTogether> 
                      <Paragraphs> 
                        <Paragraph> 
                          <TextRuns> 
                            <TextRun>";
                strText = strText +
                @"<Value>Total/" + strName + @"</Value>
                                <Style>
                                  <FontWeight>Bold</FontWeight>
                                </Style>
                                </TextRun> 
                              </TextRuns> 
                              <Style>
                            <TextAlign>Center</TextAlign>
                          </Style>
                        </Paragraph> 
                      </Paragraphs> 
                      <rd:DefaultName>" + strControlIDPrefix + strName + @"</rd:DefaultName> 
                      <Style> 
                        <Border> 
                          <Style>None</Style> 
                        </Border>
                        <TopBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </TopBorder>
                        <BottomBorder>
                              <Color>Black</Color>
                              <Style>Solid</Style>
                              <Width>1pt</Width>
                         </BottomBorder>
                         <RightBorder>
                            <Color>Black</Color>
                            <Style>Solid</Style>
                            <Width>1pt</Width>
                         </RightBorder>
                        <LeftBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </LeftBorder>
                         <BackgroundColor>White</BackgroundColor>
                         <PaddingLeft>2pt</PaddingLeft>
                         <PaddingRight>2pt</PaddingRight>
                         <PaddingTop>2pt</PaddingTop>
                         <PaddingBottom>2pt</PaddingBottom>
                        </Style> 
                    </Textbox>";


                Global.getInstance("").Log("GenerateTextBoxHeader", "END", Global.getInstance("").serializeToJSON(strText), DateTime.Now);

                return strText;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTextBoxHeader", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }

        }

        /// <summary>
        /// Data-cell textbox used for the outer group's row header. Its value rules follow
        /// GenerateTextBox, except that NetAmount under an ExpressionsCell prefix always takes the
        /// stored expression. It also adds a left border and keeps spaces in the Name. With
        /// isFieldValue true, as GenerateTable calls it, the value is
        /// =Fields!&lt;strName&gt;.Value.
        /// </summary>
        private static string GenerateFinalTextBox(string strControlIDPrefix, string strName, string strValueOrExpression = "", Boolean isFieldValue = true, ReportDimensions padding = null)
        {
            string strText = "";
            Global.getInstance("").Log("GenerateTextBox", "START", "Parameters: strControlIDPrefix: " + strControlIDPrefix + " strName: " + strName + " isFieldValue: " + isFieldValue, DateTime.Now);
            try
            {
                strText = @"
                    <Textbox Name=""" + strControlIDPrefix + strName + @"""> 
                      <CanGrow>true</CanGrow> 
                      <KeepTogether>true</KeepTogether> 
                      <Paragraphs> 
                        <Paragraph> 
                          <TextRuns> 
                            <TextRun>";
                if (strControlIDPrefix.Contains("ExpressionsCell") && isFieldValue == false)
                {
                    if(!strName.ToLower().Equals("netamount"))
                    {
                        strText = strText + @"<Value>=Sum(CDec(Fields!" + strName + ".Value))</Value>";
                    }
                    else if(strName.ToLower().Equals("netamount"))
                    {
                        strValueOrExpression = _SOPaymentDetails[0].expressions[0].expressionData;
                        strText = strText + @"<Value>" + strValueOrExpression + @"</Value>";
                    }
                }
                else if (isFieldValue)
                    strText = strText + @" <Value>=Fields!" + strName + ".Value</Value>";
                else
                {
                    if (strName.ToUpper() == "NETAMOUNT")
                    {
                        if (_SOPaymentDetails[0].reportDetailsDynamic.DefaultsNoneCustomized[0].isDoubleCheck == 0)
                        {
                            Global.getInstance("").Log("GenerateTextBox", "Process", "Took Expression of Net Amount from DB", DateTime.Now);
                            strValueOrExpression = _SOPaymentDetails[0].expressions[0].expressionData;
                        }
                        else
                        {
                            Global.getInstance("").Log("GenerateTextBox", "Process", "Took value of Net Amount from the Procedure", DateTime.Now);
                            strValueOrExpression = "=Sum(CDec(Fields!" + strName + ".Value))";
                        }
                    }
                    else
                        strValueOrExpression = "=Sum(CDec(Fields!" + strName + ".Value))";

                    strText = strText + @"<Value>" + strValueOrExpression + @"</Value>";
                }
                strText = strText + @"
                            <Style /> 
                           </TextRun> 
                          </TextRuns> 
                          <Style>
                            <TextAlign>Right</TextAlign>
                          </Style>
                        </Paragraph> 
                      </Paragraphs> 
                      <rd:DefaultName>" + strControlIDPrefix + strName + @"</rd:DefaultName> 
                        <Style>
                        <Border>
                          <Style>None</Style>
                        </Border>
                        <TopBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </TopBorder>
                        <BottomBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </BottomBorder>
                        <RightBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </RightBorder>
                        <LeftBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </LeftBorder>
                        <PaddingLeft>2pt</PaddingLeft>
                        <PaddingRight>2pt</PaddingRight>
                        <PaddingTop>2pt</PaddingTop>
                        <PaddingBottom>2pt</PaddingBottom>
                        </Style>
                    </Textbox>";


                Global.getInstance("").Log("GenerateTextBox", "END", Global.getInstance("").serializeToJSON(strText), DateTime.Now);

                return strText;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTextBox", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }

        }

        /// <summary>
        /// Builds the right-aligned data textbox behind most cells, with top, bottom and right
        /// borders. Value rules, traced for a column Amount: a prefix containing ExpressionsCell
        /// with isFieldValue false gives =Sum(CDec(Fields!Amount.Value)). isFieldValue true gives
        /// =Fields!Amount.Value. Any other call also gives the Sum form. NetAmount is handled
        /// separately in both non-field branches.
        /// </summary>
        private static string GenerateTextBox(string strControlIDPrefix, string strName, string strValueOrExpression = "", Boolean isFieldValue = true, ReportDimensions padding = null)
        {
            string strText = "";
            Global.getInstance("").Log("GenerateTextBox", "START", "Parameters: strControlIDPrefix: " + strControlIDPrefix + " strName: " + strName + " isFieldValue: " + isFieldValue, DateTime.Now);
            try
            {
                strText = @"
                    <Textbox Name=""" + strControlIDPrefix + strName + @"""> 
                      <CanGrow>true</CanGrow> 
                      <KeepTogether>true</KeepTogether> 
                      <Paragraphs> 
                        <Paragraph> 
                          <TextRuns> 
                            <TextRun>";
                // Total-row calls land here, because their prefixes contain ExpressionsCell; the
                // NetAmount name comparisons ignore case.
                if (strControlIDPrefix.Contains("ExpressionsCell") && isFieldValue==false)
                {
                    if (!strName.ToLower().Equals("netamount"))
                    {
                        strText = strText + @"<Value>=Sum(CDec(Fields!" + strName + ".Value))</Value>";
                    }
                    else if (strName.ToLower().Equals("netamount"))
                    {
                        strValueOrExpression = _SOPaymentDetails[0].expressions[0].expressionData;
                        // NetAmountFromProcedure true shows the NetAmount field itself. False
                        // writes expressions[0].expressionData verbatim as the cell value, so that
                        // stored text must be a complete value or expression on its own.
                        if(_SOPaymentDetails[0].NetAmountFromProcedure == false)
                        {
                            strText = strText + @"<Value>" + strValueOrExpression + @"</Value>";
                        }
                        else
                        {
                            strText = strText + @"<Value>=Fields!NetAmount.Value</Value>";
                        }
                    }
                }  
                else if (isFieldValue)
                    strText = strText + @"<Value>=Fields!" + strName + ".Value</Value>";
                else
                {
                    // Detail-row expression cells land here. NetAmount is compared in upper case,
                    // so any spelling matches. isDoubleCheck 0 uses the stored expression; any
                    // other value sums the field. reportDetailsDynamic and
                    // DefaultsNoneCustomized[0] must exist, or the exception message is returned
                    // instead of markup.
                    if (strName.ToUpper() == "NETAMOUNT")
                    {
                        if (_SOPaymentDetails[0].reportDetailsDynamic.DefaultsNoneCustomized[0].isDoubleCheck == 0)
                        {
                            Global.getInstance("").Log("GenerateTextBox", "Process", "Took Expression of Net Amount from DB", DateTime.Now);
                            strValueOrExpression = _SOPaymentDetails[0].expressions[0].expressionData;
                        }
                        else
                        {
                            Global.getInstance("").Log("GenerateTextBox", "Process", "Took value of Net Amount from the Procedure", DateTime.Now);
                            strValueOrExpression = "=Sum(CDec(Fields!" + strName + ".Value))";
                        }
                    }
                    else
                        strValueOrExpression = "=Sum(CDec(Fields!" + strName + ".Value))";

                    strText = strText + @"<Value>" + strValueOrExpression + @"</Value>";
                }
                strText = strText + @"
                            <Style /> 
                           </TextRun> 
                          </TextRuns> 
                          <Style>
                            <TextAlign>Right</TextAlign>
                          </Style>
                        </Paragraph> 
                      </Paragraphs> 
                      <rd:DefaultName>" + strControlIDPrefix + strName + @"</rd:DefaultName> 
                        <Style>
                        <Border>
                          <Style>None</Style>
                        </Border>
                        <TopBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </TopBorder>
                        <BottomBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </BottomBorder>
                        <RightBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </RightBorder>
                        
                        <PaddingLeft>2pt</PaddingLeft>
                        <PaddingRight>2pt</PaddingRight>
                        <PaddingTop>2pt</PaddingTop>
                        <PaddingBottom>2pt</PaddingBottom>
                        </Style>
                    </Textbox>";


                Global.getInstance("").Log("GenerateTextBox", "END", Global.getInstance("").serializeToJSON(strText), DateTime.Now);

                return strText;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTextBox", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }

        }

        /// <summary>
        /// Blank textbox in the data-cell style, used for filler row-header cells in the
        /// grand-total member. strName only forms the Name, which is TEXTBOX_ followed by the
        /// grouping caption as GenerateTable calls it.
        /// </summary>
        private static string GenerateEmptyTextBox(string strControlIDPrefix, string strName, string strValueOrExpression = "", Boolean isFieldValue = true, ReportDimensions padding = null)
        {
            string strText = "";
            Global.getInstance("").Log("GenerateTextBox", "START", "Parameters: strControlIDPrefix: " + strControlIDPrefix + " strName: " + strName + " isFieldValue: " + isFieldValue, DateTime.Now);
            try
            {
                strText = @"
                    <Textbox Name=""" + strControlIDPrefix + strName + @"""> 
                      <CanGrow>true</CanGrow> 
                      <KeepTogether>true</KeepTogether> 
                      <Paragraphs> 
                        <Paragraph> 
                          <TextRuns> 
                            <TextRun>";




                strText = strText + @"
                                <Value />";

                strText = strText + @"
                            <Style /> 
                           </TextRun> 
                          </TextRuns> 
                          <Style>
                            <TextAlign>Right</TextAlign>
                          </Style>
                        </Paragraph> 
                      </Paragraphs> 
                      <rd:DefaultName>" + strControlIDPrefix + strName + @"</rd:DefaultName> 
                        <Style>
                        <Border>
                          <Style>None</Style>
                        </Border>
                        <TopBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </TopBorder>
                        <BottomBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </BottomBorder>
                        <RightBorder>
                           <Color>Black</Color>
                           <Style>Solid</Style>
                           <Width>1pt</Width>
                        </RightBorder>
                        
                        <PaddingLeft>2pt</PaddingLeft>
                        <PaddingRight>2pt</PaddingRight>
                        <PaddingTop>2pt</PaddingTop>
                        <PaddingBottom>2pt</PaddingBottom>
                        </Style>
                    </Textbox>";


                Global.getInstance("").Log("GenerateTextBox", "END", Global.getInstance("").serializeToJSON(strText), DateTime.Now);

                return strText;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GenerateTextBox", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }

        }

        /// <summary>
        /// Positioned textbox used for page header and footer controls. Each value becomes one 8pt
        /// text run, in order, inside a single paragraph, and the padding comes from GetDimensions.
        /// Top, Left, size and ZIndex are fixed, so every box lands at Top 1.0884 cm, Left 0. A
        /// null value throws on ToString, and the method returns the exception message.
        /// </summary>
        private static string GetTextBox(String textBoxName, ReportDimensions padding = null, params string[] strValues)
        {
            try
            {
                Global.getInstance("").Log("GetTextBox", "START", "Parmas: " + textBoxName, DateTime.Now);
                string strText = @" <Textbox Name=""" + textBoxName + @"""> 
          <CanGrow>true</CanGrow> 
          <KeepTogether>true</KeepTogether> 
          <Paragraphs> 
            <Paragraph> 
              <TextRuns>";
                for (int i = 0; i < strValues.Length; i++)
                {
                    strText += GetTextRun(strValues[i].ToString());
                }
                strText = strText + @"</TextRuns> 
              <Style /> 
            </Paragraph> 
          </Paragraphs> 
          <rd:DefaultName>" + textBoxName + @"</rd:DefaultName> 
          <Top>1.0884cm</Top> 
          <Left>0cm</Left> 
          <Height>0.6cm</Height> 
          <Width>7.93812cm</Width> 
          <ZIndex>2</ZIndex> 
          <Style> 
            <Border> 
              <Style>None</Style> 
            </Border>";
                strText = strText + GetDimensions(padding) +
          @"</Style> 
        </Textbox>";


                Global.getInstance("").Log("GetTextBox", "END", Global.getInstance("").serializeToJSON(strText), DateTime.Now);

                return strText;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("GetTextBox", "Exception", "ERROR: " + ex.Message, DateTime.Now);
                return ex.Message;
            }

        }

        /// <summary>
        /// The value is inserted as given. A value starting with = is read by the report language
        /// as an expression; anything else is literal text.
        /// </summary>
        private static string GetTextRun(string ValueOrExpression)
        {
            return @"<TextRun> 
                  <Value>" + ValueOrExpression + @"</Value> 
                  <Style> 
                    <FontSize>8pt</FontSize> 
                  </Style> 
                </TextRun>";
        }

        private static void GenerateReportImage(ReportBuilder reportBuilder)
        {

        }

        /// <summary>
        /// Padding elements for a Style. Null gives "", so the style keeps no explicit padding. A
        /// Default of 0 writes Left, Right, Top and Bottom from their own fields; any other Default
        /// is used for all four sides. Example: Default 2 gives 2pt on each side; Default 0 with
        /// Left 5 gives PaddingLeft 5pt.
        /// </summary>
        private static string GetDimensions(ReportDimensions padding = null)
        {
            string strResult = "";
            if (padding != null)
            {
                if (padding.Default == 0)
                {
                    strResult += string.Format("<PaddingLeft>{0}pt</PaddingLeft>", padding.Left);
                    strResult += string.Format("<PaddingRight>{0}pt</PaddingRight>", padding.Right);
                    strResult += string.Format("<PaddingTop>{0}pt</PaddingTop>", padding.Top);
                    strResult += string.Format("<PaddingBottom>{0}pt</PaddingBottom>", padding.Bottom);
                }
                else
                {
                    strResult += string.Format("<PaddingLeft>{0}pt</PaddingLeft>", padding.Default);
                    strResult += string.Format("<PaddingRight>{0}pt</PaddingRight>", padding.Default);
                    strResult += string.Format("<PaddingTop>{0}pt</PaddingTop>", padding.Default);
                    strResult += string.Format("<PaddingBottom>{0}pt</PaddingBottom>", padding.Default);
                }
            }
            return strResult;
        }

        /// <summary>
        /// Declares one Boolean ReportParameter per visbilityColumns entry. Each is named
        /// &lt;Visibilty&gt;ColumnVisibility to match the Hidden expressions in
        /// GetTableColumnHeirarchy, and its default is VisibiltyValue lowered, so True becomes
        /// true. All share the Prompt text ReportParameter1. Any exception, such as a null
        /// VisibiltyValue, yields "", so no parameters block is written at all.
        /// </summary>
        public string GenerateReportParameters(ReportBuilder reportBuilder)
        {
            string strParameters = "";
            try
            {
                strParameters = strParameters + "<ReportParameters>";
                for (var visCol=0;visCol< _SOPaymentDetails[0].visbilityColumns.Count;visCol++)
                {
                    strParameters += @"<ReportParameter Name=""" + _SOPaymentDetails[0].visbilityColumns[visCol].Visibilty.ToString() + @"ColumnVisibility"">";
                    strParameters = strParameters + @"  <DataType>Boolean</DataType>
                                               <DefaultValue>
                                               <Values>
                                                 <Value>" + _SOPaymentDetails[0].visbilityColumns[visCol].VisibiltyValue.ToString().ToLower()
                        + @"</Value>
                                                </Values>
                                               </DefaultValue>
                                               <Prompt>ReportParameter1</Prompt>
                                              </ReportParameter>
                                                ";
                }
                strParameters += "</ReportParameters>";
                return strParameters;
            }
            catch (Exception )
            {
                return "";
            }
        }

        /// <summary>
        /// Always returns an empty string; GetReportData fills {ReportParametersAndLayout} from
        /// GenerateReportParameters instead.
        /// </summary>
        public string GenerateReportParametersLayout(ReportBuilder reportBuilder)
        {
            string strParameters = "";
            return strParameters;
        }
    }
}
