/*
 * Loads report configuration tables from SQL Server and drives the building and emailing of a
 * dynamic standing-order (SO) payment report, along with several standalone lookups and one
 * insert. sendSOReport is the main path. It fetches payment details and takes four configuration
 * lists from GetDataFromCache. It then lets GetGroupingAndFirstFields and customizeData enrich the
 * first element of the payment list, adds grouping and expression lists, renders through
 * generateRdlcReport and mails the resulting files. The loaders GetSOReportBuilder,
 * getFirstTextBox and getDefaults read whole tables into lists, while the other methods call
 * stored procedures or insert a row. Every database method opens its own connection from
 * conString, logs through Log (connection events only when isTrace is set), closes the connection
 * again in finally, and reports failure as null or "error" instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Caching;
using System.Xml.Serialization;
using elriDor.Model;
using System.Windows.Forms;
using PdfSharp;
using PdfSharp.Pdf;
using Microsoft.Reporting.WinForms;

namespace elriDor
{
    partial class Global
    {
        #region DB methods
        /// <summary>
        /// Reads every row of SOReport_ReportBuilder into SOReportBuilder objects, turning NULL
        /// columns into empty strings. An empty table gives an empty list. Any exception is logged
        /// and gives null, so callers must tell failure (null) apart from "no rows" (empty list).
        /// </summary>
        public List<SOReportBuilder> GetSOReportBuilder()
        {
            List<SOReportBuilder> sOReportBuilders = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try
            {

                con = new SqlConnection(conString);
                sOReportBuilders = new List<SOReportBuilder>();
                cmd = new SqlCommand();
                cmd.Connection = con;

                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                // The Opened trace entry is written just before Open, so a failing Open still
                // leaves it in the log, followed by the ERROR entry from the catch block.
                if (isTrace)
                {
                    Log("GetSOReportBuilder - cache", "DBConnection", "Opened", DateTime.Now);
                }
                con.Open();
                // Columns are read by name from SELECT *, so the table must have
                // SODynamicReportXML and Value columns. A missing column makes the reader's
                // indexer throw IndexOutOfRangeException inside the loop, and the whole call then
                // returns null rather than a partial list.
                cmd.CommandText = "SELECT * FROM SOReport_ReportBuilder";
                reader = cmd.ExecuteReader();
                // When the table has no rows the loop is skipped and the list created above is
                // returned empty.
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        SOReportBuilder sOReportBuilder = new SOReportBuilder();
                        sOReportBuilder.SODynamicReportXML = reader["SODynamicReportXML"] == DBNull.Value ? "" : reader["SODynamicReportXML"].ToString();
                        sOReportBuilder.Value = reader["Value"] == DBNull.Value ? "" : reader["Value"].ToString();
                        sOReportBuilders.Add(sOReportBuilder);

                    }
                }
                MemoryCache cache = new MemoryCache("reportBuilder");
                reader.Close();
                // The connection is closed on the success path before logging; the finally block
                // only matters when an exception leaves it open.
                con.Close();
                if (isTrace)
                {
                    Log("GetSOReportBuilder - cache", "DBConnection", "Closed", DateTime.Now);
                }
                // The END entry is written whether or not tracing is on, and it holds the full
                // serialized list, so its size grows with the table.
                Log("GetSOReportBuilder - cache",
                  "END",
                    "Returned : " + serializeToJSON(sOReportBuilders),
                    DateTime.Now);


                return sOReportBuilders;
            }
            catch (Exception ex)
            {
                Log("GetSOReportBuilder - cache",
                    "ERROR",
                    "Exception message : " + ex.Message,
                    DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Reads SOReport_firstTextBox into FirstTextBox objects with the same open, read and close
        /// pattern and the same null-on-failure contract as GetSOReportBuilder. Each row maps a
        /// text box name to a column name (TextBoxValue), and GetGroupingAndFirstFields later
        /// matches these values against the payment column names.
        /// </summary>
        public List<FirstTextBox> getFirstTextBox() ///for Dynamic SO Report Generation  -FirstTextBox
        {
            
            List<FirstTextBox> firstTextBoxes = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try
            {

                con = new SqlConnection(conString);
                firstTextBoxes = new List<FirstTextBox>();
                cmd = new SqlCommand();
                cmd.Connection = con;

                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getFirstTextBox - cache", "DBConnection", "Opened", DateTime.Now);
                }
                con.Open();
                cmd.CommandText = "SELECT * FROM SOReport_firstTextBox";
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        FirstTextBox firstTextBox = new FirstTextBox();

                        firstTextBox.TextBoxName = reader["TextBoxName"] == DBNull.Value ? "" : reader["TextBoxName"].ToString();
                        firstTextBox.TextBoxValue = reader["TextBoxValue"] == DBNull.Value ? "" : reader["TextBoxValue"].ToString();
                        // The flag is converted from its text form, so the column must hold
                        // integer text such as "0" or "1". Text that is not an integer makes
                        // Convert.ToInt32 throw, and the method returns null.
                        // GetGroupingAndFirstFields treats only the value 1 as a grouping box.
                        firstTextBox.isGrouping = reader["isGroupingField"] == DBNull.Value ? 0 : Convert.ToInt32(reader["isGroupingField"].ToString());
                        firstTextBoxes.Add(firstTextBox);

                    }
                }
                MemoryCache cache = new MemoryCache("firstTextBox");
                reader.Close();
                con.Close();
                if (isTrace)
                {
                    Log("getFirstTextBox - cache", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getFirstTextBox - cache",
                  "END",
                  "Returned Utilities : " + serializeToJSON(firstTextBoxes),
                  DateTime.Now);

                return firstTextBoxes;
            }
            catch (Exception ex)
            {
                Log("getFirstTextBox - cache",
                    "ERROR",
                    "Exception message : " + ex.Message,
                    DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Loads SOReport_Default into Defaults objects, one per configurable report column. The
        /// 0/1 flags read here are tested later in sendSOReport with Convert.ToBoolean, where any
        /// nonzero value counts as set. Returns an empty list for an empty table and null after
        /// logging any exception.
        /// </summary>
        public List<Defaults> getDefaults()
        {
            List<Defaults> defaults = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("getDefaults", "START", "No Parameters are available" , DateTime.Now);
                con = new SqlConnection(conString);
                if (isTrace)
                {
                    Log("getDefaults", "DBConnection", "OPENED", DateTime.Now);
                }
                con.Open();
                cmd = new SqlCommand("SELECT * FROM SOReport_Default", con);

                defaults = new List<Defaults>();
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Defaults def = new Defaults();

                        // Unlike getFirstTextBox, these flags go straight through
                        // Convert.ToInt32(object), so a numeric or bit column converts without
                        // first being turned into text.
                        def.id = reader["id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["id"]);
                        def.columnNames = reader["ColumnName"] == DBNull.Value ? "" : reader["ColumnName"].ToString();
                        def.columnValues = reader["ValueField"] == DBNull.Value ? "" : reader["ValueField"].ToString();
                        def.isCustomized = reader["isCustomizedColumnName"] == DBNull.Value ? 0 : Convert.ToInt32(reader["isCustomizedColumnName"]);
                        def.isCustomizedV = reader["isCustomizedColumnValue"] == DBNull.Value ? 0 : Convert.ToInt32(reader["isCustomizedColumnValue"]);
                        def.HasVisibility = reader["HasVisibility"] == DBNull.Value ? 0 : Convert.ToInt32(reader["HasVisibility"]);
                        // In sendSOReport, isDefault and isGroupingField work together: for a
                        // merchant flagged isExistsCusMerchant a default column groups only when
                        // both are nonzero, and for other merchants isGroupingField alone decides.
                        def.isDefault = reader["isDefault"] == DBNull.Value ? 0 : Convert.ToInt32(reader["isDefault"]);
                        def.isGroupingpField = reader["isGroupingField"] == DBNull.Value ? 0 : Convert.ToInt32(reader["isGroupingField"]);
                        // Ordering sets the position of a column among the grouping fields and the
                        // order of the defaults list once sendSOReport sorts it.
                        def.Ordering = reader["Ordering"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Ordering"]);
                        def.isMandatory = reader["isMandatory"] == DBNull.Value ? 0 : Convert.ToInt32(reader["isMandatory"]);
                        // EndOfReport is read as a boolean, not a 0/1 integer, and a NULL becomes
                        // false.
                        def.EndOfReport = reader["EndOfReport"] != DBNull.Value ? Convert.ToBoolean(reader["EndOfReport"]) : false;
                        // ExpressionString is only used by sendSOReport for rows whose ValueField
                        // is exactly "Expression".
                        def.ExpressionString = reader["ExpressionString"] == DBNull.Value ? "" : reader["ExpressionString"].ToString();
                        defaults.Add(def);

                    }
                }
                cache = new MemoryCache("defaults");
                reader.Close();
                cmd.Dispose();
                con.Close();
                if (isTrace)
                {
                    Log("getDefaults", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getDefaults",
                  "END",
                  "Returned Utilities : " + serializeToJSON(defaults),
                  DateTime.Now);

                return defaults;
            }
            catch (Exception ex)
            {
                Log("getDefaults",
                    "ERROR",
                    "Exception message : " + ex.Message,
                    DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    
                        con.Close();
                }
            }

        }

        /// <summary>
        /// This method generates, saves and sends SO Payment report by email
        /// </summary>
        /// <param name="SOIdentifierValue"></param>
        /// <param name="SOIdentifierType"></param>
        /// <param name="bankname"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public String sendSOReport(string SOIdentifierValue, string SOIdentifierType, string bankname, string date = "")
        {
            // Returns a status string. It is "Sent" on success, "Report Generated but couldnt send
            // it by email" when the mail fails, or one of the "Couldnt get ..." messages when a
            // step yields null. It is the exception message when rendering throws, and null for
            // any other exception. If generateRdlcReport returns an empty string or "error",
            // status is never assigned, so the method logs and returns null.
            String status = null;
            try
            {
                string rdlcReportName = "";

                List<DynamicSOPaymentDetails> dsoPaymentList = new List<DynamicSOPaymentDetails>(); //will have SO Details like MerchantName , MerchantEmail , pushedvalues
                Log("sendSOReport", "START", "Sending SO for SOIdentifier Type :" + SOIdentifierType + ", Value : " + SOIdentifierValue, DateTime.Now);
                ReportDetails _ReportDetails = new ReportDetails();
                List<Defaults> defaultsdata = new List<Defaults>();
                List<Customized> CustomizedData = new List<Customized>();
                List<Customized> columnsData = new List<Customized>();
                List<SOReportBuilder> sOReportBuilders = new List<SOReportBuilder>();
                List<Grouping> grouping = new List<Grouping>();
                _ReportDetails.DefaultsNoneCustomized = new List<Defaults>();
                _ReportDetails.Customized = new List<Customized>();
                _ReportDetails.sOReportBuilders = new List<SOReportBuilder>();

                List<FirstTextBox> firstTextBoxes = new List<FirstTextBox>();
                List<FirstTextBox> firstTextBoxesListfromDB = new List<FirstTextBox>();
                List<string> str = new List<string>();

                // Only element [0] of the returned list is used from here on. Its names list holds
                // the column names, and pushedValues[0] holds the first row's values at the same
                // indexes. An empty list makes the next line throw, and the outer catch returns
                // null.
                dsoPaymentList = getSOPaymentDetails(SOIdentifierValue, SOIdentifierType, date);
                
                // When date is empty, names must contain "SOReference", because this index is used
                // later to build the file names. An index of -1 there throws, and the outer catch
                // returns null.
                int SOReferenceIndex = dsoPaymentList[0].names.IndexOf("SOReference");

                // BankName must be set before GetGroupingAndFirstFields runs, because that method
                // copies it into the text box configured with the value "bankname".
                dsoPaymentList[0].BankName = bankname;

                // The four configuration lists are fetched in a fixed order: report builder, first
                // text boxes, customized, defaults. A null for any of them stops the run with a
                // status naming that list. If a key holds another type, the cast throws and the
                // outer catch returns null.
                sOReportBuilders = (List<SOReportBuilder>)GetDataFromCache("reportBuilder");
                if (sOReportBuilders == null)
                {
                    status = "Couldnt get Dynamic SO PaymentDetails - sOReportBuilders";
                    Log("sendSOReport", "END", status, DateTime.Now);
                    return status;
                }
                _ReportDetails.sOReportBuilders = sOReportBuilders; 
                firstTextBoxesListfromDB = (List<FirstTextBox>)GetDataFromCache("firstTextBox");
                if (firstTextBoxesListfromDB == null)
                {
                    status = "Couldnt get Dynamic SO PaymentDetails - firstTextBoxes";
                    Log("sendSOReport", "END", status, DateTime.Now);
                    return status;
                }
                CustomizedData = (List<Customized>)GetDataFromCache("customized");
                if (CustomizedData == null)
                {
                    status = "Couldnt get Dynamic SO PaymentDetails - Customized";
                    Log("sendSOReport", "END", status, DateTime.Now);
                    return status;
                }
                defaultsdata = (List<Defaults>)GetDataFromCache("defaults");
                if (defaultsdata == null)
                {
                    status = "Couldnt get Dynamic SO PaymentDetails - Default";
                    Log("sendSOReport", "END", status, DateTime.Now);
                    return status;
                }

                // GetGroupingAndFirstFields fills firstTextBoxes and groupingFieldsFirstTxtBoxes
                // on element [0] and returns the same list, or null after an exception.
                dsoPaymentList = GetGroupingAndFirstFields(dsoPaymentList, firstTextBoxesListfromDB);
                if (dsoPaymentList == null)
                {
                    status = "Couldnt get Dynamic SO PaymentDetails";
                    Log("sendSOReport",
                          "END",
                          status,
                          DateTime.Now);
                    return status;
                }


                dsoPaymentList = customizeData(dsoPaymentList, CustomizedData, defaultsdata);
                if (dsoPaymentList == null ||
                    dsoPaymentList[0].reportDetailsDynamic == null
                    || (dsoPaymentList[0].isExistsCusMerchant && dsoPaymentList[0].reportDetailsDynamic.Customized == null))
                {
                    status = "Couldnt get Dynamic SO PaymentDetails";
                    Log("sendSOReport",
                          "END",
                          status,
                          DateTime.Now);
                    return status;
                }
                // iterGrouping counts matched grouping defaults, so the groupingFields list is
                // created and GroupingExists is set on the first match only; later matches are
                // appended to the same list.
                int iterGrouping = 0;
                foreach (Defaults d in defaultsdata)
                {
                    for (int i = 0; i < dsoPaymentList[0].names.Count; i++)
                    {
                        // This is an exact, case-sensitive match of a default's ValueField against
                        // a payment column name, unlike the lower-cased comparisons in
                        // GetGroupingAndFirstFields. A default whose column is absent from names
                        // adds nothing.
                        if (d.columnValues == dsoPaymentList[0].names[i])
                        {

                            // For a merchant with its own configuration, only defaults marked both
                            // grouping and default are taken. Otherwise every grouping default
                            // whose column is present is taken.
                            if (dsoPaymentList[0].isExistsCusMerchant)
                            {
                                if (Convert.ToBoolean(d.isGroupingpField) && Convert.ToBoolean(d.isDefault))
                                {
                                    iterGrouping += 1;
                                    if (iterGrouping == 1)
                                    {
                                        dsoPaymentList[0].groupingFields = new List<Grouping>();
                                        dsoPaymentList[0].GroupingExists = true;
                                    }
                                    Grouping _Grouping = new Grouping();
                                    _Grouping.groupingField = d.columnNames;
                                    _Grouping.groupingFieldValue = d.columnValues;
                                    _Grouping.parentchildOrder = d.Ordering;
                                    grouping.Add(_Grouping);
                                    dsoPaymentList[0].groupingFields.Add(_Grouping);
                                    // Re-sorting after each add keeps groupingFields in ascending
                                    // Ordering. For example, defaults matched with Ordering 3 and
                                    // then 1 end up as [1, 3]. List.Sort is not stable, so entries
                                    // with equal Ordering may come out in either order.
                                    dsoPaymentList[0].groupingFields.Sort((x, y) => x.parentchildOrder.CompareTo(y.parentchildOrder));
                                }
                            }
                            else
                            {
                                if (Convert.ToBoolean(d.isGroupingpField))
                                {
                                    iterGrouping += 1;
                                    if (iterGrouping == 1)
                                    {
                                        dsoPaymentList[0].groupingFields = new List<Grouping>();
                                        dsoPaymentList[0].GroupingExists = true;
                                    }
                                    Grouping _Grouping = new Grouping();
                                    _Grouping.groupingField = d.columnNames;
                                    _Grouping.groupingFieldValue = d.columnValues;
                                    _Grouping.parentchildOrder = d.Ordering;
                                    grouping.Add(_Grouping);
                                    dsoPaymentList[0].groupingFields.Add(_Grouping);
                                    dsoPaymentList[0].groupingFields.Sort((x, y) => x.parentchildOrder.CompareTo(y.parentchildOrder));
                                }
                            }
                            // Stops at the first matching column name, so each default adds at
                            // most one grouping entry even if a name appears twice.
                            break;

                        }
                    }
                }

                // A merchant's own grouping columns are added after the defaults. If no default
                // grouping matched, the list is created here.
                if (dsoPaymentList[0].isExistsCusMerchant)
                {
                    // A merchant's own grouping columns are appended to the same groupingFields
                    // list and re-sorted with the defaults, so the two sets interleave by
                    // Ordering. For example, a default at 2 and a merchant column at 1 give the
                    // merchant column first.
                    List<Customized> groupingFieldsList = dsoPaymentList[0].reportDetailsDynamic.Customized.FindAll(x => x.isGroupingField == 1);
                    if (groupingFieldsList.Count > 0 && groupingFieldsList != null)
                    {
                        foreach (Customized c in groupingFieldsList)
                        {
                            if (Convert.ToBoolean(c.isGroupingField))
                            {
                                Grouping _Grouping = new Grouping();
                                _Grouping.groupingField = c.columnName;
                                // For an "additionalinfo" column (compared without case), the
                                // grouping value is the column's AD_Key rather than its column
                                // value.
                                if (c.columnValue.ToLower() == "additionalinfo")
                                {
                                    _Grouping.groupingFieldValue = c.AD_Key;
                                }
                                else
                                {
                                    _Grouping.groupingFieldValue = c.columnValue;
                                }
                                _Grouping.parentchildOrder = c.Ordering;
                                grouping.Add(_Grouping);
                                if (dsoPaymentList[0].groupingFields == null)
                                {
                                    dsoPaymentList[0].groupingFields = new List<Grouping>();
                                    dsoPaymentList[0].GroupingExists = true;
                                }
                                dsoPaymentList[0].groupingFields.Add(_Grouping);
                                dsoPaymentList[0].groupingFields.Sort((x, y) => x.parentchildOrder.CompareTo(y.parentchildOrder));
                            }
                        }
                    }
                }
                if (dsoPaymentList[0].reportDetailsDynamic.Customized != null)
                {
                    // Default expression columns are used only when the merchant's customized
                    // columns contain no "expression" column (compared without case). If the
                    // merchant defines one, expressions is left untouched here.
                    IEnumerable<Customized> customizedDefault = dsoPaymentList[0].reportDetailsDynamic.Customized.Where(x => x.columnValue.ToLower() == "expression");
                    if (!(customizedDefault.Count() > 0))
                    {
                        List<Expressions> expression = new List<Expressions>();
                        foreach (Defaults dl in defaultsdata)
                        {
                            // Each default whose ValueField is exactly "Expression" adds one
                            // entry. The field name has its spaces removed, so "Net Amount"
                            // becomes "NetAmount".
                            if (dl.columnValues == "Expression")
                            {
                                Expressions exp = new Expressions();
                                exp.expressionData = dl.ExpressionString;
                                exp.expressionField = dl.columnNames.Replace(" ","");
                                expression.Add(exp);
                                // This assignment runs once per matching default, but it always
                                // points expressions at the same accumulating list, so after the
                                // loop expressions holds every default expression in defaults
                                // order.
                                dsoPaymentList[0].expressions = new List<Expressions>();
                                dsoPaymentList[0].expressions = expression;
                            }
                        }
                    }

                    CustomizedData.Sort((x, y) => x.Ordering.CompareTo(y.Ordering));
                }
                // The defaults list is sorted only after the grouping loop, so the loop above
                // walks it in stored order. This does not change the grouping result, because
                // groupingFields is sorted by Ordering on every add.
                defaultsdata.Sort((x, y) => x.Ordering.CompareTo(y.Ordering));

                if (dsoPaymentList != null && dsoPaymentList.Count > 0)
                {

                    // Rendering errors are caught here and their message is returned as the
                    // status, whereas errors elsewhere in the method return null from the outer
                    // catch.
                    try
                    {
                        // The report builder list and an empty visbilityColumns list are attached
                        // to element [0] before rendering, so generateRdlcReport receives all of
                        // its inputs through dsoPaymentList.
                        dsoPaymentList[0].SOReportBuilderList = new List<SOReportBuilder>();
                        dsoPaymentList[0].SOReportBuilderList = _ReportDetails.sOReportBuilders;
                        dsoPaymentList[0].visbilityColumns = new List<VisbilityColumns>();
                        Log("sendSOReport", "Process", "Heading to generateRdlcReport" , DateTime.Now);

                        rdlcReportName = generateRdlcReport(dsoPaymentList);
                    }
                    catch (Exception ex)
                    {
                        Log("sendSOReport", "Exception", ex.Message,DateTime.Now);
                        return ex.Message;
                    }



                    // The value returned by generateRdlcReport is passed on to SendNewMailReport.
                    // A result of "error", compared without case, counts as a failed render, and
                    // no mail is sent.
                    if (!string.IsNullOrEmpty(rdlcReportName) && !rdlcReportName.ToLower().Equals("error"))
                    {

                        // names must contain MerchantName, and MerchantEmail wherever the address
                        // is read below. A -1 index makes the pushedValues lookup throw, and the
                        // outer catch returns null.
                        int merchantEMailIndex = dsoPaymentList[0].names.IndexOf("MerchantEmail");
                        int merchantNameIndex = dsoPaymentList[0].names.IndexOf("MerchantName");
                        String to = "";
                        // With sendEmailToMerchant set, the report goes to the merchant's address
                        // from the first row; otherwise it goes to DeveloperEmail.
                        if (this.sendEmailToMerchant)
                        {
                            to = dsoPaymentList[0].pushedValues[0][merchantEMailIndex];
                        }
                        else
                        {
                            to = this.DeveloperEmail;
                        }

                        // Without a date, the prefix is the first row's SOReference value. A 6- or
                        // 8-character date is used as the prefix as given. Any other length gives
                        // an empty prefix, so the names start with "_Report_".
                        String SOReference = string.IsNullOrEmpty(date)
                            ? dsoPaymentList[0].pushedValues[0][SOReferenceIndex]
                            : (date.Length == 6 || date.Length == 8 ? date : "");

                        // Builds four comma-separated file names, a .pdf and an .xls for both
                        // _Report_ and _ReportCSC_. For example, prefix R1 and merchant name M
                        // give
                        // "R1_Report_M.pdf,R1_Report_M.xls,R1_ReportCSC_M.pdf,R1_ReportCSC_M.xls".
                        string attachments = SOReference + "_Report_" + dsoPaymentList[0].pushedValues[0][merchantNameIndex] + ".pdf," +
                     SOReference + "_Report_" + dsoPaymentList[0].pushedValues[0][merchantNameIndex] + ".xls," +
                       SOReference + "_ReportCSC_" + dsoPaymentList[0].pushedValues[0][merchantNameIndex] + ".pdf," +
                     SOReference + "_ReportCSC_" + dsoPaymentList[0].pushedValues[0][merchantNameIndex] + ".xls";

                        bool SendReportEmailStatus = SendNewMailReport(to, "Merchant Standing Order Payment Report: " + dsoPaymentList[0].pushedValues[0][merchantNameIndex] ,"", rdlcReportName, attachments, "");
                        if (SendReportEmailStatus)
                        {
                            status = "Sent";
                        }
                        else
                        {
                            // When the first mail fails, the same attachments go to ixriRioOpEmail
                            // with ixriRioITEmail as the last argument, asking that they be
                            // forwarded to the merchant's address. The status stays the failure
                            // text whatever this second send returns.
                            status = "Report Generated but couldnt send it by email";
                           
                            SendNewMailReport(ixriRioOpEmail, "Failure in sending SO Report", "Kindly forward attached report(s) to " + dsoPaymentList[0].pushedValues[0][merchantEMailIndex], rdlcReportName, attachments, ixriRioITEmail);
                            
                        }
                        
                    }
                }
                else
                {
                    status = "Couldnt get Customized SO PaymentDetails";
                }
                Log("sendSOReport",
                         "END",
                         "ReportStatus :" + status, DateTime.Now);
                return status;

            }
            catch (Exception ex)
            {

                Log("sendSOReport",
                         "END",
                         "Exception Message:" + ex.Message
                         , DateTime.Now);
                // Any exception outside the rendering block ends here, so null covers both bad
                // input data and cache or lookup failures.
                return null;
            }

        }

        /// <summary>
        /// This method inflates data with first column names and grouping fields
        /// </summary>
        /// <param name="DSOP"></param>
        /// <param name="firstTextBoxesListfromDB"></param>
        /// <returns></returns>
        public List<DynamicSOPaymentDetails> GetGroupingAndFirstFields(List<DynamicSOPaymentDetails> DSOP, List<FirstTextBox> firstTextBoxesListfromDB)
        {
            // Walks each payment column name (outer loop) against each configured text box (inner
            // loop). A box matches when its TextBoxValue equals the column name without case, or
            // when its TextBoxValue is "bankname", which matches on every column. Matched boxes
            // take the first row's value at that column index, and the "bankname" box takes
            // DSOP[0].BankName. firstTextBoxes is built in column order first and configuration
            // order second. Returns the same list it was given, or null after an exception.
            try
            {
                Log("GetGroupingAndFirstFields", "START",
                    "Params:  " + "firstTextBoxesFromDB: " + firstTextBoxesListfromDB,
                    DateTime.Now);

                List<FirstTextBox> firstTextBoxes = new List<FirstTextBox>(); //to be injected to first text box
                List<Grouping> groupingFieldsFirstTxtBoxes = new List<Grouping>(); // grouping fields for first text box items for grouping. usually for eod reports
                List<Grouping> groupingFields = new List<Grouping>();//grouping fields for other items for grouping. also usually for eod reports
                // Counts "bankname" matches across the whole walk. Because that match holds on
                // every column, this counter makes sure only the first one adds a text box.
                int iterCheckBankname = 0;
                for (int j = 0; j < DSOP[0].names.Count; j++)
                {

                    for (int i = 0; i < firstTextBoxesListfromDB.Count; i++)
                    {
                        if (DSOP[0].names[j].ToLower() == firstTextBoxesListfromDB[i].TextBoxValue.ToLower() || firstTextBoxesListfromDB[i].TextBoxValue.ToLower() == "bankname")
                        {
                            if (firstTextBoxesListfromDB[i].isGrouping == 1)
                            {
                                Grouping grouping = new Grouping();
                                grouping.groupingField = firstTextBoxesListfromDB[i].TextBoxName;
                                grouping.groupingFieldValue = firstTextBoxesListfromDB[i].TextBoxValue;
                                // Every first-box grouping gets order 1, so they all tie in the
                                // sort at the end of the method.
                                grouping.parentchildOrder = 1;
                                groupingFieldsFirstTxtBoxes.Add(grouping);

                            }
                            FirstTextBox firstTextBox = new FirstTextBox();
                            firstTextBox.TextBoxName = firstTextBoxesListfromDB[i].TextBoxName.ToString();
                            if (firstTextBoxesListfromDB[i].TextBoxValue.ToLower() == "bankname")
                            {
                                iterCheckBankname += 1;
                                if (iterCheckBankname == 1)
                                {
                                    firstTextBox.TextBoxValue = DSOP[0].BankName;
                                    firstTextBoxes.Add(firstTextBox);
                                }
                            }
                            else
                            {
                                // Relies on names and pushedValues[0] being parallel by index, so
                                // column j's name and value belong together.
                                firstTextBox.TextBoxValue = DSOP[0].pushedValues[0][j].ToString();
                                firstTextBoxes.Add(firstTextBox);
                            }
                        }
                    }
                }
                // Element [0] of the caller's list is changed in place, so the returned reference
                // and the argument are the same list.
                DSOP[0].firstTextBoxes = new List<FirstTextBox>();
                DSOP[0].firstTextBoxes = firstTextBoxes;
                groupingFieldsFirstTxtBoxes.Sort((x, y) => x.parentchildOrder.CompareTo(y.parentchildOrder));
                DSOP[0].groupingFieldsFirstTxtBoxes = groupingFieldsFirstTxtBoxes;

                Log("GetGroupingAndFirstFields",
                   "END",
                   "Returned: For First TextBox: " + serializeToJSON(DSOP[0].firstTextBoxes) ,
                   DateTime.Now);
                return DSOP;
            }
            catch (Exception ex)
            {
                Log("GetGroupingAndFirstFields",
                   "ERROR",
                   ex.Message,
                   DateTime.Now);
                // A null TextBoxValue, an empty DSOP or a short value row all throw and end here.
                // The caller, sendSOReport, then reports "Couldnt get Dynamic SO PaymentDetails".
                return null;
            }
        }

        /// <summary>
        /// This method returns the BIC using stored procedure "GetBICFromIBAN" for any given IBAN and SOAmount
        /// </summary>
        /// <param name="IBAN"></param> Beneficiary IBAN
        /// <param name="SOAmount"></param>
        /// <returns></returns>
        public String getBICFromIBAN(String IBAN, String SOAmount)
        {
            // Calls the GetBICFromIBAN stored procedure. It returns
            // "BIC,InstitutionName,ChargingOption" when exactly one row comes back, and an empty
            // string when there are no rows or more than one. It returns "error" after any
            // exception, so callers must check for both "" and "error".
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try
            {
                string BICandName = "";
                Log("getBICFromIBAN", "START", "IBAN : " + IBAN, DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getBICFromIBAN", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = "GetBICFromIBAN";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@BeneficiaryIBAN", IBAN);

                String logText = "";
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    // len counts rows. The first row builds the result, and a second row clears it
                    // and stops reading, so an IBAN that maps to two institutions gives "" just as
                    // an unknown one does.
                    Int32 len = 0;
                    while (reader.Read())
                    {
                        len += 1;
                        // The institution name is cut to at most 50 characters. A NULL name yields
                        // "" because DBNull.ToString() is empty, so Substring(0, 0) applies. A
                        // NULL BIC also gives "", producing a value such as ",Name,SHA".
                        if (len == 1)
                        {
                            string chargingOption = reader["ChargingOption"] == DBNull.Value ? "" : reader["ChargingOption"].ToString(); //finds Charging Option (from DB) attached to this IBAN
                            // A NULL LimitAmount turns into an empty string, which skips the
                            // override and keeps the charging option from the database.
                            if (!string.IsNullOrEmpty(reader["LimitAmount"].ToString()))
                            {
                                double limitAmount = Convert.ToDouble(reader["LimitAmount"].ToString()); 
                                double soAmount = Convert.ToDouble(SOAmount);
                                if (soAmount <= limitAmount)
                                {
                                    chargingOption = "SHA";
                                }
                            }// finds limit amout(from DB) attached to this IBAN.
                            //if SOAmount passed is within the stated limit (from DB) change Charging Option to SHA
                            BICandName = (reader["IBAN_BIC"] == DBNull.Value ? "" : reader["IBAN_BIC"].ToString()) + "," +
                                (reader["Institution_name"] == DBNull.Value ? "" : reader["Institution_name"].ToString()).Substring(0, (reader["Institution_name"].ToString().Length > 50 ? 50 : reader["Institution_name"].ToString().Length)) + "," +
                                chargingOption;
                            logText = "1 BICandName found";
                        }
                        else
                        {
                            BICandName = "";
                            logText = "multiple BICandName found";
                            break;
                        }
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getBICFromIBAN", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getBICFromIBAN",
               "END",
               "Log : " + logText + ", BICandName : " + BICandName,
               DateTime.Now);
                return BICandName;
            }
            catch (Exception ex)
            {
                Log("getBICFromIBAN",
                   "ERROR",
                   "Exception message : " + ex.Message,
                   DateTime.Now);
                // "error" is kept separate from the empty string, which means no unique match was
                // found.
                return "error";
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// This method returns the standing orders per merchant for the given date using stored procedure "getSOsPermerchant"
        /// </summary>
        /// <param name="CurrentMonth"></param>
        /// <param name="EODMerchantIDs"></param>
        /// <returns></returns>
        public List<StandingOrder> getSOsPermerchant(String CurrentMonth, string EODMerchantIDs ="")
        {
            // Calls getSOsPermerchant with @CurrentDate taken from CurrentMonth and
            // @EODMerchantIDs defaulting to an empty string. Each row becomes a StandingOrder. No
            // rows gives an empty list; any exception, including a parse failure on one row, gives
            // null for the whole call.
            StandingOrder standingOrder = null;
            List<StandingOrder> standingOrders =null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            AESEncDecryption aesobj = new AESEncDecryption();
            try
            {
                Log("getSOsPermerchant", "START" ,"No Parameters", DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                standingOrders = new List<StandingOrder>();
                cmd.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getSOsPermerchant", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                cmd.CommandText = "getSOsPermerchant";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@CurrentDate", CurrentMonth);
                cmd.Parameters.AddWithValue("@EODMerchantIDs", EODMerchantIDs);

                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    
                    while (reader.Read())
                    {
                        standingOrder = new StandingOrder();
                        // MerchantID and TotalFee are parsed from their text form, so values that
                        // are not numeric throw and the method returns null. TotalFee uses
                        // decimal.Parse under the current culture.
                        standingOrder.MerchantID = reader["MerchantID"] == DBNull.Value ? 0 : int.Parse(reader["MerchantID"].ToString());
                        // Every leading comma is removed from MapToTrans, so ",12,13" becomes
                        // "12,13" and ",,5" becomes "5". Commas inside or at the end are kept.
                        standingOrder.MapToTrans = reader["MapToTrans"] == DBNull.Value ? "" : reader["MapToTrans"].ToString().TrimStart(new char[] { ',' });
                        standingOrder.TotalFee = reader["TotalFee"] == DBNull.Value ? 0.0M : decimal.Parse(reader["TotalFee"].ToString());
                        standingOrder.IBAN = reader["IBAN"] == DBNull.Value ? "" : reader["IBAN"].ToString();
                        
                        standingOrders.Add(standingOrder);
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getSOsPermerchant", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSOsPermerchant",
                   "END",
                   "List size : "+ standingOrders.Count,
                   DateTime.Now);
                return standingOrders;
            }
            catch (Exception ex)
            {
                Log("getSOsPermerchant",
                   "ERROR",
                   "Exception message : " + ex.Message,
                   DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// This method simply returns true if today is the configured end of month day. returns false if otherwise.
        /// </summary>
        /// <param name="today"></param>
        /// <returns></returns>
        public bool IsEndOfMonth(DateTime today) { 

            // A configured day past the end of a shorter month, such as 31 in April, falls on
            // its last day.
            bool result =today.Day == Math.Min(getInstance("EOM").EOMDay, DateTime.DaysInMonth(today.Year, today.Month));
             // For example, with EOMDay 30 this is true on day 30 of a 31-day month and on day 28
             // of a 28-day month, and never on day 31.
             return result;
            
        }

        /// <summary>
        /// Stores notifications to be sent by email to DB
        /// </summary>
        /// <param name="alert">Contains the details of notification to be inserted</param>
        /// <returns></returns>
        public String pushAlertNotified(Alert alert)
        {
            // Inserts one Alert_Notified row with bound parameters. Returns "True" when exactly
            // one row was affected, "False" for any other count, and "error" after any exception,
            // all as strings.
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                Log("pushAlertNotified",
                     "START",
                     serializeToJSON(alert),
                       DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                string SqlString = "insert into Alert_Notified( Identifier,Description ,Generator,DateCreated)   values ( @Identifier,@Description ,@Generator,@DateCreated) ";
                cmd.Connection = con;

                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("pushAlertNotified", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                cmd.CommandText = SqlString;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Identifier", alert.Identifier);
                cmd.Parameters.AddWithValue("@Description", alert.Description);
                cmd.Parameters.AddWithValue("@Generator", alert.Generator);
                // DateCreated is stored as 17 digits of local time, from year down to
                // milliseconds, so these strings sort by time when compared as text.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                int rows = cmd.ExecuteNonQuery();
                con.Close();
                // bool.ToString() yields "True" or "False", so callers compare against those exact
                // capitalized strings.
                String status = (rows == 1).ToString();

                if (isTrace)
                {
                    Log("pushAlertNotified", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushAlertNotified",
                  "END",
                  "Added : " + status,
                    DateTime.Now);

                return status;
            }
            catch (Exception ex)
            {
                Log("pushAlertNotified",
                    "ERROR",
                    "Exception message : " + ex.Message,
                   DateTime.Now);
                return "error";
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }

        }

        /// <summary>
        /// This method checks the receiver limit for a transfer using stored procedure "CheckReceiverLimit"
        /// </summary>
        /// <param name="TransactionType">Transaction Type</param>
        /// <param name="UserID"></param>
        /// <param name="CrAmount"></param>
        /// <returns></returns>
        public String CheckReceiverLimit(string TransactionType, int UserID ,decimal CrAmount)
        {
            // Calls the CheckReceiverLimit stored procedure with the transaction type, user,
            // credit amount and a fixed @ChannelID of 6. Only the first row's Result column is
            // read. No rows or a NULL Result gives "", and an exception gives "error".
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try
            {
                String Result = "";
                Log("CheckReceiverLimit",
                     "START",
                    "TransactionType:" + TransactionType + ", UserID:" + UserID + ", CrAmount:" +CrAmount,
                      DateTime.Now);
                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = con;
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                if (isTrace)
                {
                    Log("CheckReceiverLimit",
                    "DBConnection",
                    "Opened",
                    DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = "CheckReceiverLimit";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@TransactionType", TransactionType);
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@CrAmount", CrAmount);
                cmd.Parameters.AddWithValue("@ChannelID", 6);

                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    // Only one Read is made, so any further rows the procedure returns are
                    // ignored.
                    reader.Read();
                    Result = (reader["Result"] == DBNull.Value ? "" : reader["Result"].ToString());
                }
                con.Close();
                if (isTrace)
                {
                    Log("CheckReceiverLimit", "DBConnection", "Closed", DateTime.Now);
                }
                Log("CheckReceiverLimit",
                   "END",
                   "Returned:" + Result,
                      DateTime.Now);
                return Result;
            }
            catch (Exception ex)
            {
                Log("CheckReceiverLimit",
                    "ERROR",
                    "Exception message : " + ex.Message,
                    DateTime.Now);
                return "error";
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }
        #endregion
    }
}
