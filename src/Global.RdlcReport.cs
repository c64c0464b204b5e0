/*
 * Turns the payment rows held in the first list element into string DataTable rows, picks the
 * report columns from its default and customized settings, and renders PDF and XLS output through
 * ReportViewer local reports. Mandatory and end-of-report fields are collected first. When their
 * count stays below maxNumberOfColumns, optional fields fill the remaining slots. The row pass
 * repeats that selection field by field, decrypting values, decoding additionalInfo JSON and
 * recording which columns ever hold data. SOPaymentDetails[0] then carries flags to
 * ReportDynamicEngine before each GenerateReport call, and Export receives the loaded reports and
 * yields the returned path.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Helpers;
using Microsoft.Reporting.WinForms;

namespace elriDor
{
    internal partial class Global
    {
        /*
        Purpose: Generate different reports depending on the settings defined from the Transactions API (Setting Customized/Uncustomized Payment Report)
        Parameter(s): SOPaymentDetails - Payments or reports done in ixriRio and other details regarding the checker App configurations
        Returns: 
        string - path of the report(s), "error" on failure
        */
        public string generateRdlcReport(List<DynamicSOPaymentDetails> SOPaymentDetails)
        {
             // The two extra viewers are only loaded for the merchant whose ID equals
             // CSCMerchantID, which renders a second pair of definitions. Every other merchant
             // uses just the first XLS and PDF viewers.
             ReportViewer rvReportViewerXLS = null; //used to generate xls reports
                ReportViewer rvReportViewerPDF = null; //used to generate pdf reports
                ReportViewer rvReportViewerXLSCSCTalvirio = null; //used to generate xls report for garvanex
                ReportViewer rvReportViewerPDFCSCTalvirio = null; //used to generate pdf report for garvanex
                // Headers are added in exactly the order the DataTable columns are created, one
                // per field, so header N describes column N. The grouping column added after the
                // field columns has no header entry.
                List<ColumnHeaderNames> columnHeaders = new List<ColumnHeaderNames>(); //stores the headers
                List<MandatoryFields> mandatoryFields = null; //Mandatory Fields
                List<Rest> defaultFields = null; //none mandatory fields
                List<EndOfReport> lstEndOfReport = null; //list of values that will be displayed at the end of report (eg. Total Transaction Amount, Total Commission Charges)
                // Collects only hidden customized fields with a positive DefaultColumnID from the
                // collection pass. The list is handed to SOPaymentDetails[0].hideFromReport just
                // before the definitions are generated.
                List<HideFromReport> hideFromReports = new List<HideFromReport>();
                // It also counts mandatory end-of-report fields from both the defaults and the
                // customized settings. The total is compared with maxColumns to decide whether any
                // optional field gets a slot at all.
                int numberOfMandatoryDefaultFields = 0; //To count the number of manadatory fields based on the value passed from the checker App
                int tableWidth = totalWidth; //page width
                List<FinalReportData> dynamicReportData = new List<FinalReportData>();
                // Only the value returned by Export is stored here. If anything fails during
                // report generation, the method returns this empty string rather than "error".
                string reportPath = "";
                try
                {
                    DynamicSO dsDynamicsSO = new DynamicSO(); // dynamically created dataset
                    dsDynamicsSO.DataSetName = "DynamicSO";
                    // The table name matters later: the ReportDataSource is created with
                    // dt.TableName. A local report binds data sources to the datasets of its
                    // definition by name, so the generated definitions have to refer to this name.
                    DataTable dt = new DataTable("DataTable1");
                    mandatoryFields = new List<MandatoryFields>();
                    lstEndOfReport = new List<EndOfReport>();
                    defaultFields = new List<Rest>();
                    //Log
                    try
                    {

                        // The whole payload is serialized into the start log entry. If that
                        // throws, the fallback logs only the number of rows in the first element.
                        Log("generateRdlcReport", "START", "Payments : " + serializeToJSON(SOPaymentDetails), DateTime.Now);
                    }
                    catch (Exception)
                    {
                        Log("generateRdlcReport", "ERROR", "Couldnt Parse, Payments : " + SOPaymentDetails[0].pushedValues.Count(), DateTime.Now);
                    }
                    rvReportViewerXLS = new ReportViewer();
                    rvReportViewerPDF = new ReportViewer();
                    rvReportViewerXLSCSCTalvirio = new ReportViewer();
                    rvReportViewerPDFCSCTalvirio = new ReportViewer();
                    List<Expressions> expressions = new List<Expressions>();
                    // The cap on regular columns, mandatory plus optional. End-of-report fields
                    // count toward it through numberOfMandatoryDefaultFields but are placed
                    // separately when the cap is not reached.
                    int maxColumns = maxNumberOfColumns;
                    bool isReachedOutMax = false;
                    // Set only below the cap, to the number of optional-field slots left after the
                    // mandatory ones. Both the column pass and the row pass test their counters
                    // against it.
                    int indexCounter = 0;
                    bool isMaxReachedForNReports = false;
                    // Hands out sequential Order values. It starts at 1 and is raised for every
                    // field put into defaultFields, including mandatory defaults that keep their
                    // own Ordering. Example: three mandatory defaults raise it to 4, so the first
                    // mandatory customized field gets Order 4 and the next one 5.
                    int reportMask = 1;

                    // Holds one entry per column whose field has visibility enabled. An entry's
                    // flag turns true once any row holds a value that is not null, not empty and
                    // not exactly "0.00", and it never turns back. A value such as "0" or "0.000"
                    // still counts as data.
                    List<VisbilityColumns> visbiltyList = new List<VisbilityColumns>();
                    // An empty payment list throws here on SOPaymentDetails[0]. The outer catch
                    // then logs the exception and returns "error".
                    SOPaymentDetails[0].hideDoubleCheckedList = new List<hideDoubleChecked>();
                    // The sort happens in place, so the caller's Customized list is reordered too.
                    // All later customized passes need the same isExistsCusMerchant flag, and they
                    // rely on this order for column order and slot use.
                    if (SOPaymentDetails[0].isExistsCusMerchant)
                        SOPaymentDetails[0].reportDetailsDynamic.Customized.Sort((x, y) => x.Ordering.CompareTo(y.Ordering));

                    //Get all mandatory and End of Report Fields
                    try
                    {
                        Log("generateRdlcReport", "Process", "Get All Mandatory and End Of Report  (If Exists) from defaults and customized", DateTime.Now);
                        // Each default goes one of three ways. Mandatory regular fields go into
                        // both mandatoryFields and defaultFields. Mandatory end-of-report fields
                        // go only into lstEndOfReport. Optional defaults are left for the slot
                        // pass below.
                        foreach (var default1 in SOPaymentDetails[0].reportDetailsDynamic.DefaultsNoneCustomized)
                        {
                            if (Convert.ToBoolean(default1.isMandatory) && !default1.EndOfReport)
                            {
                                numberOfMandatoryDefaultFields++;
                                MandatoryFields mandatoryFieldVar = new MandatoryFields();
                                mandatoryFieldVar.ColumnName = default1.columnNames;
                                mandatoryFieldVar.ColumnValue = default1.columnValues;
                                // Defaults take their configured Ordering as Order. Customized
                                // fields below take reportMask instead. The sort after this loop
                                // therefore arranges only the defaults.
                                mandatoryFieldVar.Order = default1.Ordering;
                                mandatoryFields.Add(mandatoryFieldVar);
                                Rest rFields = new Rest();
                                rFields.ColumnName = default1.columnNames;
                                rFields.ColumnValue = default1.columnValues;
                                // Defaults copy their visibility flag into the Rest object. At the
                                // cap, the row pass reads visibility from these Rest objects
                                // alone.
                                rFields.HasVisibility = default1.HasVisibility;
                                rFields.Order = default1.Ordering;
                                reportMask++;
                                defaultFields.Add(rFields);
                            }
                            else if (default1.EndOfReport && Convert.ToBoolean(default1.isMandatory))
                            {
                                numberOfMandatoryDefaultFields++;
                                EndOfReport endOfReport = new EndOfReport();
                                endOfReport.ColumnName = default1.columnNames;
                                endOfReport.ColumnValue = default1.columnValues;
                                endOfReport.Order = default1.Ordering;
                                endOfReport.hasVisibility = default1.HasVisibility;
                                lstEndOfReport.Add(endOfReport);
                            }
                        }
                        // Sorting before any customized field is appended puts the defaults first,
                        // in Ordering order. Customized, end-of-report and optional fields follow
                        // in the order they are added, because defaultFields is never sorted
                        // again.
                        defaultFields.Sort((x, y) => x.Order.CompareTo(y.Order));
                        if (SOPaymentDetails[0].reportDetailsDynamic.Customized != null && SOPaymentDetails[0].reportDetailsDynamic.Customized.Count > 0 && SOPaymentDetails[0].isExistsCusMerchant)
                        {
                            foreach (var default1 in SOPaymentDetails[0].reportDetailsDynamic.Customized)
                            {
                                // Any customized entry with the expression "total" turns on
                                // NetAmountFromProcedure, whether it is mandatory or not. The row
                                // pass uses that flag to copy the total column's value into
                                // NetAmountInTotal.
                                if (default1.ExpressionString.ToLower() == "total")
                                {
                                    SOPaymentDetails[0].NetAmountFromProcedure = true;
                                }
                                if (Convert.ToBoolean(default1.isMandatory) && !Convert.ToBoolean(default1.EndOfReport))
                                {
                                    numberOfMandatoryDefaultFields++;
                                    MandatoryFields mandatoryFieldVar = new MandatoryFields();
                                    mandatoryFieldVar.ColumnName = default1.columnName;
                                    mandatoryFieldVar.ColumnValue = default1.columnValue;
                                    mandatoryFieldVar.Order = default1.Ordering;
                                    mandatoryFields.Add(mandatoryFieldVar);
                                    Rest rFields = new Rest();
                                    rFields.ColumnName = default1.columnName;
                                    rFields.ColumnValue = default1.columnValue;
                                    rFields.AD_Key = default1.AD_Key;
                                    rFields.AD_DefaultValue = default1.AD_DefaultValue;
                                    // Customized mandatory fields copy AD_Key, AD_DefaultValue and
                                    // toDecrypt but not HasVisibility. When the cap is reached,
                                    // the row pass reads these Rest objects and does no visibility
                                    // tracking for them. Below the cap, the customized row pass
                                    // reads hasVisibility from the settings instead.
                                    rFields.toDecrypt = default1.toDecrypt;
                                    // Using reportMask rather than Ordering keeps customized
                                    // fields after the sorted defaults, in the order of the
                                    // already sorted Customized list.
                                    rFields.Order = reportMask;
                                    reportMask++;
                                    defaultFields.Add(rFields);
                                    // An expression field's table column is named after its
                                    // display name with spaces removed, and expressionField is
                                    // built the same way so the two match. Example: "Net Amount"
                                    // gives the column and expression field NetAmount.
                                    if (default1.columnValue.ToLower().Equals("expression"))
                                    {
                                        if (default1.ExpressionString != null)
                                        {
                                            Expressions expression = new Expressions();
                                            expression.expressionData = default1.ExpressionString;
                                            expression.expressionField = default1.columnName.Replace(" ", "");
                                            expressions.Add(expression);

                                            // The expressions property is pointed at the local
                                            // list object itself. Expressions added to that list
                                            // later in this method are therefore visible through
                                            // SOPaymentDetails[0] as well.
                                            SOPaymentDetails[0].expressions = new List<Expressions>();
                                            SOPaymentDetails[0].expressions = expressions;
                                        }

                                    }
                                    // A hidden mandatory customized field with a positive
                                    // DefaultColumnID is recorded as hidden, and the customized
                                    // fields after it are still collected. GenerateNReports 2 asks
                                    // the report engine for a second report.
                                    if (Convert.ToBoolean(default1.hideFromReport))
                                    {
                                        if (default1.DefaultColumnID > 0)
                                        {
                                            HideFromReport hideFromReport = new HideFromReport();
                                            hideFromReport.ColumnValue = default1.columnValue;
                                            hideFromReports.Add(hideFromReport);
                                            SOPaymentDetails[0].hideFromReportDoubleChecked = true;
                                            SOPaymentDetails[0].GenerateNReports = 2;
                                        }
                                    }
                                }
                                else if (Convert.ToBoolean(default1.EndOfReport) && Convert.ToBoolean(default1.isMandatory))
                                {
                                    // Customized end-of-report fields keep AD_Key and
                                    // AD_DefaultValue. An additionalInfo total can then be named
                                    // by its key when its column is created, and can fall back to
                                    // its default when its rows are filled.
                                    numberOfMandatoryDefaultFields++;
                                    EndOfReport endOfReport = new EndOfReport();
                                    endOfReport.ColumnName = default1.columnName;
                                    endOfReport.ColumnValue = default1.columnValue;
                                    endOfReport.AD_Key = default1.AD_Key;
                                    endOfReport.AD_DefaultValue = default1.AD_DefaultValue;
                                    endOfReport.Order = default1.Ordering;
                                    lstEndOfReport.Add(endOfReport);
                                    if (default1.columnValue.ToLower().Equals("expression"))
                                    {
                                        if (default1.ExpressionString != null)
                                        {
                                            Expressions expression = new Expressions();
                                            expression.expressionData = default1.ExpressionString;
                                            expression.expressionField = default1.columnName.Replace(" ", "");
                                            expressions.Add(expression);

                                            SOPaymentDetails[0].expressions = new List<Expressions>();
                                            SOPaymentDetails[0].expressions = expressions;
                                        }
                                    }
                                    // The end-of-report branch records hidden columns the same way.
                                    if (Convert.ToBoolean(default1.hideFromReport))
                                    {
                                        if (default1.DefaultColumnID > 0)
                                        {
                                            HideFromReport hideFromReport = new HideFromReport();
                                            hideFromReport.ColumnValue = default1.columnValue;
                                            hideFromReports.Add(hideFromReport);
                                            SOPaymentDetails[0].hideFromReportDoubleChecked = true;
                                            SOPaymentDetails[0].GenerateNReports = 2;
                                        }
                                    }
                                }
                            }

                        }
                        // This log is written before mandatoryFields and lstEndOfReport are
                        // sorted, so it shows the order in which the fields were collected.
                        Log("generateRdlcReport", "Process", "All Mandatory: " + serializeToJSON(mandatoryFields) + " EndOFREPORT List: " + serializeToJSON(lstEndOfReport), DateTime.Now);

                        mandatoryFields.Sort((x, y) => x.Order.CompareTo(y.Order));
                        // The cap is reached when the mandatory fields, end-of-report ones
                        // included, number at least maxColumns. Example: with maxColumns 10, ten
                        // mandatory fields set isReachedOutMax, while seven leave it false with
                        // three optional slots.
                        if (numberOfMandatoryDefaultFields < maxColumns)
                        {
                            isReachedOutMax = false;
                        }
                        else
                        {
                            isReachedOutMax = true;
                        }
                        Log("generateRdlcReport", "Process", "Reached Out Max(If number of mandatory fields passed the max): " + isReachedOutMax, DateTime.Now);
                        lstEndOfReport.Sort((x, y) => x.Order.CompareTo(y.Order));
                        //Reached Out Max, add End Of Report fields to default fields
                        if (isReachedOutMax)
                        {
                            // At the cap, end-of-report fields become ordinary trailing columns in
                            // defaultFields and no optional field is added. Each gets the next
                            // reportMask value, so they follow every mandatory field.
                            // hasVisibility, AD_Key and AD_DefaultValue are copied; toDecrypt is
                            // not.
                            foreach (EndOfReport lstEndDefaultField in lstEndOfReport)
                            {
                                Rest defaultField = new Rest();
                                defaultField.ColumnName = lstEndDefaultField.ColumnName;
                                defaultField.ColumnValue = lstEndDefaultField.ColumnValue;
                                defaultField.AD_Key = lstEndDefaultField.AD_Key;
                                defaultField.AD_DefaultValue = lstEndDefaultField.AD_DefaultValue;
                                defaultField.HasVisibility = lstEndDefaultField.hasVisibility;
                                defaultField.Order = reportMask;
                                defaultFields.Add(defaultField);
                                reportMask++;
                            }
                            lstEndOfReport.Sort((x, y) => x.Order.CompareTo(y.Order));
                        }
                        else
                        {
                            lstEndOfReport.Sort((x, y) => x.Order.CompareTo(y.Order));
                            // The optional slots left after mandatory fields. Example: maxColumns
                            // 10 and 7 mandatory fields give indexCounter 3. The first three
                            // optional matches are added, and later ones only advance showCounter.
                            indexCounter = maxColumns - numberOfMandatoryDefaultFields;
                            // One counter serves optional defaults and optional customized fields
                            // alike, so defaults use slots first. The row pass repeats this with
                            // perReportCounter and must consume slots in the same order.
                            int showCounter = 0;
                            foreach (Defaults defaultsAll in SOPaymentDetails[0].reportDetailsDynamic.DefaultsNoneCustomized)
                            {
                                // An optional default is considered only when its columnValues
                                // equals a result name, ignoring case. Defaults missing from names
                                // use no slot and get no column.
                                for (int i = 0; i < SOPaymentDetails[0].names.Count; i++)
                                {
                                    if (defaultsAll.columnValues.ToLower() == SOPaymentDetails[0].names[i].ToLower())
                                    {
                                        if (!Convert.ToBoolean(defaultsAll.isMandatory) && !defaultsAll.EndOfReport)
                                        {
                                            showCounter++;
                                            if (!(showCounter > indexCounter))
                                            {
                                                Rest defaultField = new Rest();
                                                defaultField.ColumnName = defaultsAll.columnNames;
                                                defaultField.ColumnValue = defaultsAll.columnValues;
                                                defaultField.Order = reportMask;
                                                defaultFields.Add(defaultField);
                                                reportMask++;
                                            }
                                        }

                                        break;
                                    }
                                    // This test runs only after a failed comparison. An Expression
                                    // default is therefore compared with the first name only, and
                                    // then the scan ends.
                                    if (defaultsAll.columnValues == "Expression")
                                    {
                                        break;
                                    }
                                }
                            }

                            //Iterate customized

                            if (SOPaymentDetails[0].reportDetailsDynamic.Customized != null && SOPaymentDetails[0].reportDetailsDynamic.Customized.Count > 0 && SOPaymentDetails[0].isExistsCusMerchant)
                            {

                                // Customized entries are matched against the result names the same
                                // way. A matching mandatory entry has no break and keeps scanning.
                                // The else branch handles additionalInfo and expression entries at
                                // the first name that does not match.
                                foreach (Customized customizedAll in SOPaymentDetails[0].reportDetailsDynamic.Customized)
                                {
                                    for (int i = 0; i < SOPaymentDetails[0].names.Count; i++)
                                    {
                                        if (customizedAll.columnValue.ToLower() == SOPaymentDetails[0].names[i].ToLower())
                                        {
                                            if (!Convert.ToBoolean(customizedAll.isMandatory) && !Convert.ToBoolean(customizedAll.EndOfReport))
                                            {
                                                showCounter++;
                                                if (!(showCounter > indexCounter))
                                                {
                                                    Rest defaultField = new Rest();
                                                    defaultField.ColumnName = customizedAll.columnName;
                                                    defaultField.ColumnValue = customizedAll.columnValue;
                                                    defaultField.Order = reportMask;
                                                    defaultFields.Add(defaultField);
                                                    reportMask++;
                                                    // Unlike the mandatory case, a hidden optional field
                                                    // only sets the two flags. It is not added to
                                                    // hideFromReports, so the hide list passed on does
                                                    // not name it.
                                                    if (Convert.ToBoolean(customizedAll.hideFromReport))
                                                    {
                                                        if (customizedAll.DefaultColumnID > 0)
                                                        {
                                                            SOPaymentDetails[0].hideFromReportDoubleChecked = true;
                                                            SOPaymentDetails[0].GenerateNReports = 2;
                                                        }
                                                    }
                                                }
                                                break;
                                            }
                                            else if (Convert.ToBoolean(customizedAll.EndOfReport))
                                            {
                                                break;
                                            }

                                        }
                                        else
                                        {
                                            // additionalInfo entries are not result columns
                                            // themselves; their values come later from the JSON in
                                            // the additionalInfo column. An optional one uses a
                                            // slot even when it is an end-of-report field, but it
                                            // is added only when it is not end-of-report.
                                            // Mandatory ones were added during collection.
                                            if (customizedAll.columnValue.ToUpper().Equals("ADDITIONALINFO"))
                                            {
                                                if (!Convert.ToBoolean(customizedAll.isMandatory))
                                                    showCounter++;
                                                if (!(showCounter > indexCounter))
                                                {
                                                    if (customizedAll.isMandatory == 0 && !Convert.ToBoolean(customizedAll.EndOfReport))
                                                    {
                                                        Rest defaultField = new Rest();
                                                        defaultField.ColumnName = customizedAll.columnName;
                                                        defaultField.ColumnValue = customizedAll.columnValue;
                                                        defaultField.AD_Key = customizedAll.AD_Key;
                                                        defaultField.AD_DefaultValue = customizedAll.AD_DefaultValue;
                                                        defaultField.Order = reportMask;
                                                        defaultFields.Add(defaultField);
                                                        reportMask++;
                                                    }


                                                }
                                                // Deciding at the first mismatch and breaking means
                                                // each additionalInfo entry is handled once, not
                                                // once per result name.
                                                break;
                                            }
                                            else
                                            if (customizedAll.columnValue.ToUpper().Equals("EXPRESSION"))
                                            {
                                                // Optional expression fields are added without using
                                                // a slot, because showCounter is not advanced here.
                                                // Mandatory expression fields were already added
                                                // during collection and are skipped by the
                                                // isMandatory test.
                                                if (customizedAll.isMandatory == 0 && !Convert.ToBoolean(customizedAll.EndOfReport))
                                                {
                                                    Rest defaultField = new Rest();
                                                    defaultField.ColumnName = customizedAll.columnName;
                                                    defaultField.ColumnValue = customizedAll.columnValue;
                                                    defaultField.Order = reportMask;
                                                    defaultFields.Add(defaultField);
                                                    reportMask++;
                                                    if (customizedAll.ExpressionString != null)
                                                    {
                                                        Expressions expression = new Expressions();
                                                        expression.expressionData = customizedAll.ExpressionString;
                                                        expression.expressionField = customizedAll.columnName.Replace(" ", "");
                                                        expressions.Add(expression);

                                                        SOPaymentDetails[0].expressions = new List<Expressions>();
                                                        SOPaymentDetails[0].expressions = expressions;
                                                    }

                                                }
                                                break;
                                            }
                                        }

                                    }
                                }

                            }


                        }

                    // Each field gets one string column. Its name is the AD_Key for additionalInfo
                    // fields (compared ignoring case), the display name without spaces for an
                    // exact "Expression" value, and otherwise the result column name. Two fields
                    // resolving to the same name make Columns.Add throw, and the catch returns
                    // "error".
                    try
                    {
                        if (isReachedOutMax)
                        {
                            foreach (var lst in defaultFields)
                            {
                                ColumnHeaderNames columnHeader = new ColumnHeaderNames();
                                columnHeader.HeaderColumns = lst.ColumnName;
                                columnHeaders.Add(columnHeader);

                                // dtColumn only carries the chosen name. Columns.Add builds the
                                // table's own column from that name and the string type.
                                DataColumn dtColumn = new DataColumn();
                                dtColumn.DataType = typeof(string);
                                if (lst.ColumnValue.ToLower() == "additionalinfo")
                                {
                                    dtColumn.ColumnName = lst.AD_Key;
                                }
                                else
                                if (lst.ColumnValue == "Expression")
                                {
                                    dtColumn.ColumnName = lst.ColumnName.Replace(" ", "");

                                }
                                else
                                    dtColumn.ColumnName = lst.ColumnValue;
                                dt.Columns.Add(dtColumn.ColumnName, typeof(string));
                            }
                        }
                        else
                        {
                            foreach (var lst in defaultFields)
                            {
                                ColumnHeaderNames columnHeader = new ColumnHeaderNames();
                                columnHeader.HeaderColumns = lst.ColumnName;
                                columnHeaders.Add(columnHeader);

                                DataColumn dtColumn = new DataColumn();
                                dtColumn.DataType = typeof(string);
                                if (lst.ColumnValue.ToLower() == "additionalinfo")
                                {
                                    dtColumn.ColumnName = lst.AD_Key;
                                }
                                else if (lst.ColumnValue == "Expression")
                                {
                                    dtColumn.ColumnName = lst.ColumnName.Replace(" ", "");
                                }
                                else
                                    dtColumn.ColumnName = lst.ColumnValue;
                                dt.Columns.Add(dtColumn.ColumnName, typeof(string));
                            }
                            lstEndOfReport.Sort((x, y) => x.Order.CompareTo(y.Order));
                            // Below the cap, end-of-report fields are sorted by Order and appended
                            // after every other field, so they form the last columns before the
                            // grouping column.
                            foreach (var lst in lstEndOfReport)
                            {
                                ColumnHeaderNames columnHeader = new ColumnHeaderNames();
                                columnHeader.HeaderColumns = lst.ColumnName;
                                columnHeaders.Add(columnHeader);

                                DataColumn dtColumn = new DataColumn();
                                dtColumn.DataType = typeof(string);
                                if (lst.ColumnValue.ToLower() == "additionalinfo")
                                {
                                    dtColumn.ColumnName = lst.AD_Key;
                                }
                                else if (lst.ColumnValue == "Expression")
                                {
                                    dtColumn.ColumnName = lst.ColumnName.Replace(" ", "");
                                }
                                else
                                    dtColumn.ColumnName = lst.ColumnValue;
                                dt.Columns.Add(dtColumn.ColumnName, typeof(string));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while creating columns, such as a duplicate column name,
                        // ends the method with "error" before any row is filled.
                        string excp = e.Message;
                        return "error";
                    }

                    // Single requires exactly one grouping with parentchildOrder 1; none or
                    // several make it throw. That exception, like any from the collection pass,
                    // reaches the empty catch closing this block. Generation then still runs on a
                    // table that has columns but no rows.
                    Grouping groupTable = SOPaymentDetails[0].groupingFieldsFirstTxtBoxes.Single(x => x.parentchildOrder == 1);
                    string groupFiledName = groupTable.groupingFieldValue;
                    // The grouping column comes after all field columns and has no header. The row
                    // pass never writes to it directly. A grouping name equal to an existing
                    // column makes Add throw, with the same outcome as a failing Single.
                    dt.Columns.Add(groupFiledName, typeof(string));
                    try
                    {
                        Log("generateRdlcReport", "Process", "Filling the rows of the Datatable ", DateTime.Now);
                        // One DataRow is made per pushedValues entry. A row's cells are indexed by
                        // the position of the matching name in names, so pushedValues rows and
                        // names must line up.
                        for (int indxName = 0; indxName < SOPaymentDetails[0].pushedValues.Count; indxName++)
                        {
                            DataRow dataRow = dt.NewRow();
                            // The counter restarts at zero for every row. Each row therefore
                            // spends its optional slots exactly as the column pass did with
                            // showCounter.
                            int perReportCounter = 0;

                            // The row filling has to repeat the column selection exactly. Writing
                            // to a column that was never created throws, and the catch below then
                            // returns "error".
                            if (!isReachedOutMax)
                            {
                                foreach (var defaults in SOPaymentDetails[0].reportDetailsDynamic.DefaultsNoneCustomized)
                                {
                                    for (int indx = 0; indx < SOPaymentDetails[0].names.Count; indx++)
                                    {
                                        if (defaults.columnValues.ToLower() == SOPaymentDetails[0].names[indx].ToLower())
                                        {
                                            // A mandatory default is written whatever its
                                            // end-of-report flag, because mandatory end-of-report
                                            // defaults also received columns.
                                            if (Convert.ToBoolean(defaults.isMandatory))
                                            {

                                                if (Convert.ToBoolean(defaults.HasVisibility))
                                                {
                                                    bool isAlreadyExists = false;
                                                    // The entry is looked up by column name, ignoring
                                                    // case, so all rows share one entry per column. A
                                                    // new entry joins visbiltyList only after the row's
                                                    // value has been written.
                                                    VisbilityColumns vc = visbiltyList.Find(v => v.Visibilty.ToLower().Equals(defaults.columnValues.ToLower()));
                                                    if (vc == null || string.IsNullOrEmpty(vc.Visibilty))
                                                    {
                                                        vc = new VisbilityColumns { Visibilty = defaults.columnValues };
                                                    }
                                                    else
                                                    {
                                                        isAlreadyExists = true;
                                                    }
                                                    // Example: a Fee column holding "0.00", "" and
                                                    // "5.00" in three rows gets an entry set false on
                                                    // the first row and turned true on the third. The
                                                    // cell value is written in every case.
                                                    if (!vc.VisibiltyValue && SOPaymentDetails[0].pushedValues[indxName][indx] != null && SOPaymentDetails[0].pushedValues[indxName][indx].ToString() != "" && SOPaymentDetails[0].pushedValues[indxName][indx].ToString() != "0.00")
                                                    {
                                                        if (isAlreadyExists)
                                                        {
                                                            visbiltyList.Find(v => v.Visibilty.ToLower().Equals(defaults.columnValues.ToLower())).VisibiltyValue = true;
                                                        }
                                                        else
                                                        {
                                                            vc.VisibiltyValue = true;
                                                        }
                                                    }
                                                    dataRow[defaults.columnValues] = SOPaymentDetails[0].pushedValues[indxName][indx];

                                                    if (!isAlreadyExists)
                                                        visbiltyList.Add(vc);
                                                }
                                                else
                                                {
                                                    dataRow[defaults.columnValues] = SOPaymentDetails[0].pushedValues[indxName][indx];
                                                }
                                                // The break ends the name scan once the field is
                                                // written. If a name appears twice in names, only
                                                // its first position is used.
                                                break;
                                            }
                                            else if (!defaults.EndOfReport)
                                            {

                                                // Optional defaults use up row slots in the same
                                                // order as the column pass, which gives optional
                                                // end-of-report defaults no column. Once perReportCounter
                                                // passes indexCounter, the rest are skipped.
                                                perReportCounter++;
                                                if (!(perReportCounter > indexCounter))
                                                {
                                                    if (Convert.ToBoolean(defaults.HasVisibility))
                                                    {
                                                        bool isAlreadyExists = false;
                                                        VisbilityColumns vc = visbiltyList.Find(v => v.Visibilty.ToLower().Equals(defaults.columnValues.ToLower()));
                                                        if (vc == null || string.IsNullOrEmpty(vc.Visibilty))
                                                        {
                                                            vc = new VisbilityColumns { Visibilty = defaults.columnValues };
                                                        }
                                                        else
                                                        {
                                                            isAlreadyExists = true;
                                                        }
                                                        if (!vc.VisibiltyValue && SOPaymentDetails[0].pushedValues[indxName][indx] != null && SOPaymentDetails[0].pushedValues[indxName][indx].ToString() != "" && SOPaymentDetails[0].pushedValues[indxName][indx].ToString() != "0.00")
                                                        {
                                                            if (isAlreadyExists)
                                                            {
                                                                visbiltyList.Find(v => v.Visibilty.ToLower().Equals(defaults.columnValues.ToLower())).VisibiltyValue = true;
                                                            }
                                                            else
                                                            {
                                                                vc.VisibiltyValue = true;
                                                            }
                                                        }
                                                        dataRow[defaults.columnValues] = SOPaymentDetails[0].pushedValues[indxName][indx];

                                                        if (!isAlreadyExists)
                                                            visbiltyList.Add(vc);
                                                    }
                                                    else
                                                    {
                                                        dataRow[defaults.columnValues] = SOPaymentDetails[0].pushedValues[indxName][indx];
                                                    }
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // This mirrors the column pass: an Expression default
                                            // is compared only with the first name and never gets
                                            // a cell.
                                            if (defaults.columnValues == "Expression")
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }

                                // The customized pass goes on from the slot count the defaults
                                // pass left in perReportCounter, just as the column pass went on
                                // from showCounter.
                                if (SOPaymentDetails[0].reportDetailsDynamic.Customized != null && SOPaymentDetails[0].reportDetailsDynamic.Customized.Count > 0 && SOPaymentDetails[0].isExistsCusMerchant)
                                {
                                    foreach (var cus in SOPaymentDetails[0].reportDetailsDynamic.Customized)
                                    {

                                        for (int indx = 0; indx < SOPaymentDetails[0].names.Count; indx++)
                                        {
                                            if (cus.columnValue.ToLower() == SOPaymentDetails[0].names[indx].ToLower())
                                            {
                                                // A non-mandatory customized field only uses a slot
                                                // while slots are left, and none if it is
                                                // end-of-report. Mandatory ones always go through.
                                                if (Convert.ToBoolean(cus.isMandatory) || (indexCounter >= perReportCounter && !Convert.ToBoolean(cus.EndOfReport)))
                                                {
                                                    if (!Convert.ToBoolean(cus.isMandatory))
                                                        perReportCounter++;
                                                    // An optional field is written only while the raised
                                                    // counter stays within indexCounter. Example: with
                                                    // indexCounter 3 and two slots used, the next field
                                                    // raises it to 3 and is written. The one after still
                                                    // passes the outer test, raises it to 4 and is not
                                                    // written. Later ones fail the outer test.
                                                    if (perReportCounter <= indexCounter || Convert.ToBoolean(cus.isMandatory))
                                                    {
                                                        if (Convert.ToBoolean(cus.hasVisibility))
                                                        {
                                                            bool isAlreadyExists = false;
                                                            VisbilityColumns vc = visbiltyList.Find(v => v.Visibilty.ToLower().Equals(cus.columnValue.ToLower()));
                                                            if (vc == null || string.IsNullOrEmpty(vc.Visibilty))
                                                            {
                                                                vc = new VisbilityColumns { Visibilty = cus.columnValue };
                                                            }
                                                            else
                                                            {
                                                                isAlreadyExists = true;
                                                            }
                                                            if (!vc.VisibiltyValue && SOPaymentDetails[0].pushedValues[indxName][indx] != null && SOPaymentDetails[0].pushedValues[indxName][indx].ToString() != "" && SOPaymentDetails[0].pushedValues[indxName][indx].ToString() != "0.00")
                                                            {
                                                                if (isAlreadyExists)
                                                                {
                                                                    visbiltyList.Find(v => v.Visibilty.ToLower().Equals(cus.columnValue.ToLower())).VisibiltyValue = true;
                                                                }
                                                                else
                                                                {
                                                                    vc.VisibiltyValue = true;
                                                                }
                                                            }
                                                            // Values flagged toDecrypt are run through
                                                            // AesDecryptString with the key argument given here,
                                                            // and the decrypted text is stored in the cell
                                                            // instead of the raw value.
                                                            if (cus.toDecrypt == 1)
                                                            {
                                                                //decrypt

                                                                AESEncDecryption aesEncDecryption = new AESEncDecryption();
                                                                string decryptString = aesEncDecryption.AesDecryptString(SOPaymentDetails[0].pushedValues[indxName][indx], "REPLACE_AES_KEY_");
                                                                dataRow[cus.columnValue] = decryptString;
                                                            }
                                                            else
                                                            {
                                                                if (SOPaymentDetails[0].NetAmountFromProcedure)
                                                                {
                                                                    // IndexOf compares case exactly, while the match
                                                                    // above ignores case, and the test excludes index 0.
                                                                    // The total is captured only when its exact name
                                                                    // sits after the first position. NetAmountInTotal is
                                                                    // overwritten on every row, so after the loop it
                                                                    // holds the last row's value.
                                                                    int indexOf = SOPaymentDetails[0].names.IndexOf(cus.columnValue);
                                                                    // Like the branch without visibility, this keys on
                                                                    // the "total" expression.
                                                                    if (indexOf > 0 && cus.ExpressionString.ToLower() == "total")
                                                                    {
                                                                        SOPaymentDetails[0].NetAmountInTotal = SOPaymentDetails[0].pushedValues[indxName][indexOf];
                                                                    }

                                                                }
                                                                dataRow[cus.columnValue] = SOPaymentDetails[0].pushedValues[indxName][indx];
                                                            }

                                                            if (!isAlreadyExists)
                                                                visbiltyList.Add(vc);
                                                        }
                                                        else
                                                        {
                                                            if (cus.toDecrypt == 1)
                                                            {
                                                                //decrypt

                                                                AESEncDecryption aesEncDecryption = new AESEncDecryption();
                                                                string decryptString = aesEncDecryption.AesDecryptString(SOPaymentDetails[0].pushedValues[indxName][indx], "REPLACE_AES_KEY_");
                                                                dataRow[cus.columnValue] = decryptString;
                                                            }
                                                            else
                                                            {
                                                                if (SOPaymentDetails[0].NetAmountFromProcedure)
                                                                {
                                                                    int indexOf = SOPaymentDetails[0].names.IndexOf(cus.columnValue);
                                                                    if (indexOf > 0 && cus.ExpressionString.ToLower() == "total")
                                                                    {
                                                                        SOPaymentDetails[0].NetAmountInTotal = SOPaymentDetails[0].pushedValues[indxName][indexOf];
                                                                    }

                                                                }
                                                                dataRow[cus.columnValue] = SOPaymentDetails[0].pushedValues[indxName][indx];

                                                            }

                                                        }
                                                        break;
                                                    }
                                                }

                                            }
                                            else if ((cus.columnValue.ToUpper().Equals("ADDITIONALINFO") || cus.columnValue.Equals("")) || cus.columnValue.Equals("Expression"))
                                            {
                                                break;
                                            }
                                        }
                                        // additionalInfo fields are filled after the name scan,
                                        // from the JSON text in the additionalInfo result column.
                                        // Slot use follows the same counter rules as other
                                        // optional customized fields, but here the end-of-report
                                        // flag is not tested.
                                        if (cus.columnValue.ToUpper().Equals("ADDITIONALINFO"))
                                        {
                                            // The lookup needs the exact name "additionalInfo". If
                                            // it is missing, IndexOf gives -1 and the cell access
                                            // below throws outside the inner try. The failure then
                                            // reaches the row-filling catch and the method returns
                                            // "error".
                                            int indexOfAdditionalInfo = SOPaymentDetails[0].names.IndexOf("additionalInfo");
                                            if (Convert.ToBoolean(cus.isMandatory) || (indexCounter >= perReportCounter))
                                            {
                                                if (!Convert.ToBoolean(cus.isMandatory))
                                                    perReportCounter++;
                                                if (perReportCounter <= indexCounter || Convert.ToBoolean(cus.isMandatory))
                                                {
                                                    // An empty or null additionalInfo cell skips
                                                    // decoding and goes straight to the default rule in
                                                    // the else branch.
                                                    if (SOPaymentDetails[0].pushedValues[indxName][indexOfAdditionalInfo] != "" && SOPaymentDetails[0].pushedValues[indxName][indexOfAdditionalInfo] != null)
                                                    {
                                                        try
                                                        {
                                                            string additionalInformation = null;
                                                            // The cell text is wrapped as the value of a
                                                            // "fields" property. A cell holding {"k":"12"}
                                                            // decodes so that fields["k"] yields "12". Text that
                                                            // is not valid JSON throws and lands in the catch,
                                                            // which applies the default rule.
                                                            dynamic dynObj = Json.Decode("{\"fields\":" + SOPaymentDetails[0].pushedValues[indxName][indexOfAdditionalInfo] + "}");

                                                            additionalInformation = dynObj.fields[cus.AD_Key];
                                                            // The transaction type comes from the result column
                                                            // named "type". If that column is absent, the index
                                                            // is -1, the access throws, and the catch writes the
                                                            // default value instead.
                                                            int indexS = SOPaymentDetails[0].names.IndexOf("type".ToLower());
                                                            string txnType = SOPaymentDetails[0].pushedValues[indxName][indexS].ToUpper();

                                                            // A paymentreason field is not taken from the JSON
                                                            // alone: the transaction type selects a fixed text,
                                                            // and three of the texts are prefixed with the
                                                            // decoded value. Any other type yields an empty
                                                            // string.
                                                            if (cus.AD_Key.ToLower() == "paymentreason")
                                                            {
                                                                string paymentReasonText = txnType.Equals("GULTOMERCHANT") ? "Tuition fee payment (Bank Trsf)" : txnType.Equals("PHONETOMERCHANTREQUEST") ? "Tuition fee payment(non ixriRio User who enrolled)" : txnType.Equals("WALLETTOMERCHANTREQUEST") ? "Tuition fee payment(ixriRio User)" : txnType.Equals("WALLETTOUTILITIES") ? additionalInformation + " Payment (Utilities and Services)" : txnType.Equals("WALLETTOMERCHANTPUSH") ? additionalInformation + "POS Payment" : txnType.Equals("WALLETTOMERCHANTPULL") ? additionalInformation + " Remote Payment" : "";
                                                                dataRow[cus.AD_Key] = paymentReasonText;
                                                            }
                                                            else if (cus.columnName.Trim().ToLower().Equals("branch") && additionalInformation != null)
                                                            {
                                                                // The branch lookup uses the MerchantID of the first
                                                                // row for every row, with the decoded value as the
                                                                // branch code. A non-numeric MerchantID throws into
                                                                // the catch. An empty or null branch name falls back
                                                                // to the decoded value itself.
                                                                int merchantIDIndex = SOPaymentDetails[0].names.IndexOf("MerchantID");
                                                                string branchName = getMerchantBranchByBranchCode(Convert.ToInt32(SOPaymentDetails[0].pushedValues[0][merchantIDIndex]), additionalInformation);
                                                                if (!string.IsNullOrEmpty(branchName))
                                                                {
                                                                    dataRow[cus.AD_Key] = branchName;
                                                                }
                                                                else
                                                                {
                                                                    if (additionalInformation != null)
                                                                        dataRow[cus.AD_Key] = additionalInformation;
                                                                    else
                                                                    {
                                                                        if (cus.isAD_DefaultValueStatic)
                                                                        {
                                                                            dataRow[cus.AD_Key] = cus.AD_DefaultValue;
                                                                        }
                                                                        else
                                                                        {
                                                                            int indexOf = SOPaymentDetails[0].names.IndexOf(cus.AD_DefaultValue);
                                                                            if (indexOf >= 0)
                                                                            {
                                                                                dataRow[cus.AD_Key] = SOPaymentDetails[0].pushedValues[indxName][indexOf].ToString();
                                                                            }
                                                                            else
                                                                            {
                                                                                dataRow[cus.AD_Key] = cus.AD_DefaultValue;
                                                                            }
                                                                        }
                                                                    }

                                                                }
                                                             }  
                                                            else
                                                            {
                                                                if (additionalInformation != null)
                                                                {
                                                                    dataRow[cus.AD_Key] = additionalInformation;
                                                                }
                                                                else
                                                                {
                                                                    // This is the default rule used whenever no decoded
                                                                    // value is available. A static default is written as
                                                                    // it is. Otherwise AD_DefaultValue names another
                                                                    // result column whose value in this row is copied,
                                                                    // or is written as literal text when names has no
                                                                    // such column. Example: "MerchantName" present in
                                                                    // names copies that cell; "N/A" writes "N/A".
                                                                    if (cus.isAD_DefaultValueStatic)
                                                                    {
                                                                        dataRow[cus.AD_Key] = cus.AD_DefaultValue;
                                                                    }
                                                                    else
                                                                    {
                                                                        int indexOf = SOPaymentDetails[0].names.IndexOf(cus.AD_DefaultValue);
                                                                        if (indexOf >= 0)
                                                                        {
                                                                            dataRow[cus.AD_Key] = SOPaymentDetails[0].pushedValues[indxName][indexOf].ToString();
                                                                        }
                                                                        else
                                                                        {
                                                                            dataRow[cus.AD_Key] = cus.AD_DefaultValue;
                                                                        }
                                                                    }
                                                                }
                                                            }


                                                        }
                                                        catch (Exception)
                                                        {
                                                            // Any failure in decoding, key lookup, type lookup
                                                            // or branch resolution falls back to the same
                                                            // default rule, so one bad cell never stops the row.
                                                            if (cus.isAD_DefaultValueStatic)
                                                            {
                                                                dataRow[cus.AD_Key] = cus.AD_DefaultValue;
                                                            }
                                                            else
                                                            {
                                                                int indexOf = SOPaymentDetails[0].names.IndexOf(cus.AD_DefaultValue);
                                                                if (indexOf >= 0)
                                                                {
                                                                    dataRow[cus.AD_Key] = SOPaymentDetails[0].pushedValues[indxName][indexOf].ToString();
                                                                }
                                                                else
                                                                {
                                                                    dataRow[cus.AD_Key] = cus.AD_DefaultValue;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An empty additionalInfo cell takes the same
                                                        // default rule without any attempt to decode.
                                                        if (cus.isAD_DefaultValueStatic)
                                                        {
                                                            dataRow[cus.AD_Key] = cus.AD_DefaultValue;
                                                        }
                                                        else
                                                        {
                                                            int indexOf = SOPaymentDetails[0].names.IndexOf(cus.AD_DefaultValue);
                                                            if (indexOf >= 0)
                                                            {
                                                                dataRow[cus.AD_Key] = SOPaymentDetails[0].pushedValues[indxName][indexOf].ToString();
                                                            }
                                                            else
                                                            {
                                                                dataRow[cus.AD_Key] = cus.AD_DefaultValue;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                            else
                            {
                                // At the cap, the row pass walks defaultFields directly, since
                                // every selected field, end-of-report ones included, is in it. An
                                // exception from any field is only logged here. The partly filled
                                // row is still added below, and that row's remaining fields stay
                                // unset.
                                try
                                {
                                    foreach (var r in defaultFields)
                                    {
                                        for (int indx = 0; indx < SOPaymentDetails[0].names.Count; indx++)
                                        {
                                            // Spaces are stripped from the field value before the
                                            // comparison, which ignores case. Any field whose
                                            // value is "expression" matches at the first name, so
                                            // its handling below runs once with indx 0.
                                            if ((r.ColumnValue.Replace(" ", "").ToLower() == SOPaymentDetails[0].names[indx].ToLower() || r.ColumnValue.ToLower() == "expression"))
                                            {
                                                if (Convert.ToBoolean(r.HasVisibility))
                                                {
                                                    bool isAlreadyExists = false;
                                                    VisbilityColumns vc = visbiltyList.Find(v => v.Visibilty.ToLower().Equals(r.ColumnValue.ToLower()));
                                                    if (vc == null || string.IsNullOrEmpty(vc.Visibilty))
                                                    {
                                                        vc = new VisbilityColumns { Visibilty = r.ColumnValue };
                                                    }
                                                    else
                                                    {
                                                        isAlreadyExists = true;
                                                    }
                                                    if (!vc.VisibiltyValue && SOPaymentDetails[0].pushedValues[indxName][indx] != null && SOPaymentDetails[0].pushedValues[indxName][indx].ToString() != "" && SOPaymentDetails[0].pushedValues[indxName][indx].ToString() != "0.00")
                                                    {
                                                        if (isAlreadyExists)
                                                        {
                                                            visbiltyList.Find(v => v.Visibilty.ToLower().Equals(r.ColumnValue.ToLower())).VisibiltyValue = true;
                                                        }
                                                        else
                                                        {
                                                            vc.VisibiltyValue = true;
                                                        }
                                                    }
                                                    if (r.toDecrypt == 1)
                                                    {
                                                        //decrypt

                                                        AESEncDecryption aesEncDecryption = new AESEncDecryption();
                                                        string decryptString = aesEncDecryption.AesDecryptString(SOPaymentDetails[0].pushedValues[indxName][indx], "REPLACE_AES_KEY_");
                                                        dataRow[r.ColumnValue] = decryptString;
                                                    }
                                                    else
                                                    {
                                                        // With a total expression, the expression field is
                                                        // redirected to the total's result column.
                                                        // r.ColumnValue is overwritten inside defaultFields,
                                                        // so from the next row on this field matches that
                                                        // column by name like any other. NetAmountInTotal
                                                        // keeps the value of the last row processed.
                                                        if (SOPaymentDetails[0].NetAmountFromProcedure && r.ColumnValue.ToLower() == "expression")
                                                        {
                                                            Customized customized = SOPaymentDetails[0].reportDetailsDynamic.Customized.Find(x => x.ExpressionString.ToLower() == "total");
                                                            int indexOf = SOPaymentDetails[0].names.IndexOf(customized.columnValue);
                                                            if (customized != null && indexOf > 0 && customized.ExpressionString.ToLower() == "total")
                                                            {
                                                                r.ColumnValue = customized.columnValue;
                                                                SOPaymentDetails[0].NetAmountInTotal = SOPaymentDetails[0].pushedValues[indxName][indexOf];
                                                                int columnIndex = SOPaymentDetails[0].names.IndexOf(r.ColumnValue);
                                                                if (columnIndex < 0)
                                                                {
                                                                    columnIndex = SOPaymentDetails[0].names.IndexOf(r.ColumnValue.ToLower());
                                                                }
                                                                dataRow[r.ColumnValue] = SOPaymentDetails[0].pushedValues[indxName][columnIndex];
                                                            }
                                                        }
                                                        else
                                                        {

                                                            dataRow[r.ColumnValue] = SOPaymentDetails[0].pushedValues[indxName][indx];
                                                        }

                                                    }

                                                    if (!isAlreadyExists)
                                                        visbiltyList.Add(vc);
                                                }
                                                else
                                                {
                                                    if (SOPaymentDetails[0].NetAmountFromProcedure && r.ColumnValue.ToLower() == "expression")
                                                    {
                                                        Customized customized = SOPaymentDetails[0].reportDetailsDynamic.Customized.Find(x => x.ExpressionString.ToLower() == "total");
                                                        int indexOf = SOPaymentDetails[0].names.IndexOf(customized.columnValue);
                                                        if (customized != null && indexOf > 0 && customized.ExpressionString.ToLower() == "total")
                                                        {
                                                            r.ColumnValue = customized.columnValue;
                                                            SOPaymentDetails[0].NetAmountInTotal = SOPaymentDetails[0].pushedValues[indxName][indexOf];
                                                            int columnIndex = SOPaymentDetails[0].names.IndexOf(r.ColumnValue);
                                                            if (columnIndex < 0)
                                                            {
                                                                columnIndex = SOPaymentDetails[0].names.IndexOf(r.ColumnValue.ToLower());
                                                            }
                                                            dataRow[r.ColumnValue] = SOPaymentDetails[0].pushedValues[indxName][columnIndex];
                                                        }
                                                    }
                                                    else
                                                    if (r.toDecrypt == 1)
                                                    {
                                                        //decrypt

                                                        AESEncDecryption aesEncDecryption = new AESEncDecryption();
                                                        string decryptString = aesEncDecryption.AesDecryptString(SOPaymentDetails[0].pushedValues[indxName][indx], "REPLACE_AES_KEY_");
                                                        dataRow[r.ColumnValue] = decryptString;
                                                    }
                                                    else
                                                        dataRow[r.ColumnValue] = SOPaymentDetails[0].pushedValues[indxName][indx];
                                                }
                                                break;
                                            }
                                            else if (r.ColumnValue == "Expression" || r.ColumnValue.ToLower() == "additionalinfo")
                                            {
                                                break;
                                            }
                                        }

                                        if (r.ColumnValue.ToLower() == "additionalinfo")
                                        {
                                            // The field's settings are found again in Customized
                                            // by AD_Key, trimmed and ignoring case, taking the
                                            // first match. Without a match, the cell stays unset
                                            // for this row.
                                            Customized cust = SOPaymentDetails[0].reportDetailsDynamic.Customized.Find(x => x.AD_Key.ToLower().Trim() == r.AD_Key.ToLower().Trim());
                                            if (cust != null)
                                            {
                                                // The exact name "additionalInfo" is required here
                                                // too. A missing column makes the access throw into
                                                // the pass-level catch, which logs it and leaves the
                                                // rest of the row unset.
                                                int indexOfAdditionalInfo = SOPaymentDetails[0].names.IndexOf("additionalInfo");
                                                if (SOPaymentDetails[0].pushedValues[indxName][indexOfAdditionalInfo] != "" && SOPaymentDetails[0].pushedValues[indxName][indexOfAdditionalInfo] != null)
                                                {
                                                    try
                                                    {
                                                        string additionalInformation = null;
                                                        int index = SOPaymentDetails[0].reportDetailsDynamic.Customized.IndexOf(cust);
                                                        dynamic dynObj = Json.Decode("{\"fields\":" + SOPaymentDetails[0].pushedValues[indxName][indexOfAdditionalInfo] + "}");
                                                        additionalInformation = dynObj.fields[r.AD_Key];
                                                        // At the cap, paymentreason gets no type-based text.
                                                        // A branch field is resolved with the first row's
                                                        // MerchantID and falls back to the decoded value;
                                                        // other fields use the decoded value or the default
                                                        // rule.
                                                        if (r.ColumnName.Trim().ToLower().Equals("branch") && additionalInformation != null)
                                                        {
                                                            int merchantIDIndex = SOPaymentDetails[0].names.IndexOf("MerchantID");
                                                            string branchName = getMerchantBranchByBranchCode(Convert.ToInt32(SOPaymentDetails[0].pushedValues[0][merchantIDIndex]), additionalInformation);
                                                            if (!string.IsNullOrEmpty(branchName))
                                                            {
                                                                dataRow[r.AD_Key] = branchName;
                                                            }
                                                            else
                                                            {
                                                                dataRow[r.AD_Key] = additionalInformation;
                                                            }

                                                        }
                                                        else
                                                        {
                                                            if (additionalInformation != null)
                                                            {
                                                                dataRow[r.AD_Key] = additionalInformation;
                                                            }
                                                            else
                                                            {
                                                                if (cust.isAD_DefaultValueStatic)
                                                                {
                                                                    dataRow[r.AD_Key] = cust.AD_DefaultValue;
                                                                }
                                                                else
                                                                {
                                                                    int indexOf = SOPaymentDetails[0].names.IndexOf(cust.AD_DefaultValue);
                                                                    if (indexOf >= 0)
                                                                    {
                                                                        dataRow[r.AD_Key] = SOPaymentDetails[0].pushedValues[indxName][indexOf].ToString();
                                                                    }
                                                                    else
                                                                    {
                                                                        dataRow[r.AD_Key] = cust.AD_DefaultValue;
                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }
                                                    catch (Exception)
                                                    {
                                                        if (cust.isAD_DefaultValueStatic)
                                                        {
                                                            dataRow[r.AD_Key] = cust.AD_DefaultValue;
                                                        }
                                                        else
                                                        {
                                                            int indexOf = SOPaymentDetails[0].names.IndexOf(cust.AD_DefaultValue);
                                                            if (indexOf >= 0)
                                                            {
                                                                dataRow[r.AD_Key] = SOPaymentDetails[0].pushedValues[indxName][indexOf].ToString();
                                                            }
                                                            else
                                                            {
                                                                dataRow[r.AD_Key] = cust.AD_DefaultValue;
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (cust.isAD_DefaultValueStatic)
                                                    {
                                                        dataRow[r.AD_Key] = r.AD_DefaultValue;
                                                    }
                                                    else
                                                    {
                                                        int indexOf = SOPaymentDetails[0].names.IndexOf(r.AD_DefaultValue);
                                                        if (indexOf >= 0)
                                                        {
                                                            dataRow[r.AD_Key] = SOPaymentDetails[0].pushedValues[indxName][indexOf].ToString();
                                                        }
                                                        else
                                                        {
                                                            dataRow[r.AD_Key] = r.AD_DefaultValue;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log("generateRDLCReport", "ERROR", "Exception: " + e.Message, DateTime.Now);
                                }
                            }
                            // The row is added even when fields were skipped by the slot rules or
                            // left out after a logged failure, so those cells hold DBNull.
                            dt.Rows.Add(dataRow);
                        }

                    }
                    catch (Exception e)
                    {
                        // A failure while filling rows returns "error" instead of a report with
                        // the rows added so far.
                        Log("generateRdlcReport", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                        return "error";
                    }
                }
                catch (Exception)
                {
                }

                if (!isMaxReachedForNReports)
                {
                    try
                    {
                        Log("generateRdlcReport", "Generating the Report", "", DateTime.Now);
                        // The table joins the dataset only after its rows are filled. The dataset
                        // goes to ReportBuilder, while the same table is bound to the viewers
                        // through the ReportDataSource below.
                        dsDynamicsSO.Tables.Add(dt);
                        ReportDynamicEngine reportEngine = new ReportDynamicEngine();
                        ReportBuilder reporter = new ReportBuilder();
                        reporter.DataSource = dsDynamicsSO;

                        rvReportViewerXLS.LocalReport.DataSources.Clear();
                        rvReportViewerPDF.LocalReport.DataSources.Clear();
                        // The engine receives the whole list, the headers in column order and the
                        // first text boxes before any definition is built. The visibility and hide
                        // lists are then set on the same first element, ahead of every
                        // GenerateReport call.
                        reportEngine.GetSOPaymentDetails(SOPaymentDetails);
                        reportEngine.GetColumnHeaders(columnHeaders);
                        reportEngine.GetFirstTextBoxes(SOPaymentDetails[0].firstTextBoxes);
                        if (visbiltyList != null && visbiltyList.Count > 0)
                        {
                            // visbilityColumns is replaced only when some field had visibility
                            // tracking; otherwise it keeps whatever value it already had.
                            SOPaymentDetails[0].visbilityColumns = visbiltyList.ToList();
                        }
                        // hideFromReport is always reset, then given the collected list only when
                        // at least one hidden field was recorded.
                        SOPaymentDetails[0].hideFromReport = new List<HideFromReport>();
                        if (hideFromReports.Count > 0 && hideFromReports != null)
                        {
                            SOPaymentDetails[0].hideFromReport = hideFromReports;
                        }
                        // One ReportDataSource, named after the table, is shared by every viewer,
                        // so all four definitions read the same rows.
                        ReportDataSource reportDataSource = new ReportDataSource(dt.TableName, dsDynamicsSO.Tables[0]);
                        rvReportViewerXLS.LocalReport.DataSources.Add(reportDataSource);
                        rvReportViewerPDF.LocalReport.DataSources.Add(reportDataSource);
                        string pdfReportString = null;
                        string xlsReportString = null;
                        string pdfReportStringCSCTalvirio = null;
                        string xlsReportStringCSCTalvirio = null;
                        // The special merchant gets four definitions: a grouped PDF and an
                        // ungrouped XLS for lap 1, then the same pair for lap 2.
                        if (MerchantID == Convert.ToInt32(CSCMerchantID))
                        {
                            //pdf generation
                            SOPaymentDetails[0].reportLap = 1;
                            // GenerateReport is called once per output. Each call is preceded by
                            // its own PDFReport, GroupingExists and reportLap settings, so moving
                            // a call away from its settings changes which definition it produces.
                            SOPaymentDetails[0].PDFReport = true;
                            SOPaymentDetails[0].GroupingExists = true;
                            pdfReportString = reportEngine.GenerateReport(ref reporter);
                            //xls
                            SOPaymentDetails[0].PDFReport = false;
                            SOPaymentDetails[0].GroupingExists = false;
                            xlsReportString = reportEngine.GenerateReport(ref reporter);
                            SOPaymentDetails[0].reportLap = 2;
                            SOPaymentDetails[0].PDFReport = true;
                            SOPaymentDetails[0].GroupingExists = true;
                            pdfReportStringCSCTalvirio = reportEngine.GenerateReport(ref reporter);
                            //xls
                            SOPaymentDetails[0].PDFReport = false;
                            SOPaymentDetails[0].GroupingExists = false;
                            xlsReportStringCSCTalvirio = reportEngine.GenerateReport(ref reporter);
                        }
                        else
                        {
                            // Other merchants use lap 0 and produce one grouped PDF definition and
                            // one ungrouped XLS definition.
                            SOPaymentDetails[0].reportLap = 0;
                            SOPaymentDetails[0].PDFReport = true;
                            SOPaymentDetails[0].GroupingExists = true;
                            pdfReportString = reportEngine.GenerateReport(ref reporter);
                            SOPaymentDetails[0].GroupingExists = false;
                            SOPaymentDetails[0].PDFReport = false;
                            xlsReportString = reportEngine.GenerateReport(ref reporter);
                        }
                        // The definitions are loaded from the generated RDLC text. A failure while
                        // loading, refreshing or exporting is swallowed by the catches below and
                        // leaves reportPath empty.
                        rvReportViewerXLS.LocalReport.LoadReportDefinition(new StringReader(xlsReportString));
                        rvReportViewerPDF.LocalReport.LoadReportDefinition(new StringReader(pdfReportString));
                        // EnableExternalImages lets the definitions show images referenced from
                        // outside the report itself.
                        rvReportViewerXLS.LocalReport.EnableExternalImages = true;
                        rvReportViewerPDF.LocalReport.EnableExternalImages = true;
                        try
                        {
                            rvReportViewerXLS.LocalReport.Refresh();
                            rvReportViewerPDF.LocalReport.Refresh();
                            // Base names are the MerchantID of the first result row plus a
                            // timestamp with millisecond precision in yyyyMMddHHmmssfff form. The
                            // PDF and XLS share that base name and are told apart by their keys
                            // ".pdf" and ".xls". A missing MerchantID column gives -1, the access
                            // throws, and the path stays empty.
                            int indexForMerchantIDFromQUERY = SOPaymentDetails[0].names.IndexOf("MerchantID");
                            string dateNowWithformat = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            Dictionary<string, string> reportNameAndExt = new Dictionary<string, string>();
                            Dictionary<string, LocalReport> reportNameAndReports = new Dictionary<string, LocalReport>();
                            reportNameAndExt.Add(".pdf", SOPaymentDetails[0].pushedValues[0][indexForMerchantIDFromQUERY] + "_" + dateNowWithformat);
                            reportNameAndExt.Add(".xls", SOPaymentDetails[0].pushedValues[0][indexForMerchantIDFromQUERY] + "_" + dateNowWithformat);
                            reportNameAndReports.Add(".pdf", rvReportViewerPDF.LocalReport);
                            reportNameAndReports.Add(".xls", rvReportViewerXLS.LocalReport);
                            // The lap 2 definitions are bound to the same data source after
                            // clearing and are registered under two extra keys. Their base names
                            // use the MerchantID field rather than the row value. Both
                            // dictionaries end up with the same four keys.
                            if (MerchantID == Convert.ToInt32(CSCMerchantID))
                            {

                                rvReportViewerXLSCSCTalvirio.LocalReport.LoadReportDefinition(new StringReader(xlsReportStringCSCTalvirio));
                                rvReportViewerPDFCSCTalvirio.LocalReport.LoadReportDefinition(new StringReader(pdfReportStringCSCTalvirio));
                                rvReportViewerXLSCSCTalvirio.LocalReport.DataSources.Clear();
                                rvReportViewerPDFCSCTalvirio.LocalReport.DataSources.Clear();
                                rvReportViewerXLSCSCTalvirio.LocalReport.EnableExternalImages = true;
                                rvReportViewerPDFCSCTalvirio.LocalReport.EnableExternalImages = true;
                                rvReportViewerXLSCSCTalvirio.LocalReport.DataSources.Add(reportDataSource);
                                rvReportViewerXLSCSCTalvirio.LocalReport.Refresh();
                                rvReportViewerPDFCSCTalvirio.LocalReport.DataSources.Add(reportDataSource);
                                rvReportViewerPDFCSCTalvirio.LocalReport.Refresh();
                                reportNameAndExt.Add(".pdfCalreRix", MerchantID + "_" + dateNowWithformat);
                                reportNameAndExt.Add(".xlsCalreRix", MerchantID + "_" + dateNowWithformat);
                                reportNameAndReports.Add(".pdfCalreRix", rvReportViewerPDFCSCTalvirio.LocalReport);
                                reportNameAndReports.Add(".xlsCalreRix", rvReportViewerXLSCSCTalvirio.LocalReport);
                            }
                            // Export receives every loaded report keyed alongside its base name,
                            // and its return value becomes the method's result.
                            reportPath = Export(reportNameAndReports, reportNameAndExt);
                        }
                        catch (Exception) { }
                    }
                    catch (Exception)
                    {
                    }
                    
                    // The END entry is written even when generation failed, in which case it shows
                    // an empty path.
                    Log("generateRdlcReport", "END", "Reports generated on " + reportPath, DateTime.Now);

                }
                // Returns the export path, or an empty string when generation or export failed
                // after the table stage. The earlier failure points return "error" instead.
                return reportPath;
            }
            catch (Exception e)
            {
                // Any exception not handled inside the method, such as one from an empty payment
                // list, ends here with "error".
                Log("generateRdlcReport", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
        }

    }
}
