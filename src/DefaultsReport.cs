/*
 * Plain data holders for building a dynamic report: each class carries only auto-properties and no
 * behavior, so all rules about them live in the code that fills and reads them. ReportDetails
 * groups the Defaults, Customized and SOReportBuilder rows. DynamicSOPaymentDetails wraps a
 * ReportDetails together with the grouping, expression, visibility and hide lists. FinalReportData
 * splits output columns into Rest and EndOfReport entries. None of the list properties is
 * initialized, so each is null until a caller assigns it.
 */
using System.Collections.Generic;

namespace elriDor
{
    /// <summary>
    /// All three lists start as null, so readers need a null check or the caller must assign each
    /// one before iterating.
    /// </summary>
    public class ReportDetails
    {
        public List<Defaults> DefaultsNoneCustomized { get; set; }
        public List<Customized> Customized { get; set; }
        public List<SOReportBuilder> sOReportBuilders { get; set; }
    }
    public class SOReportBuilder
    {
        public string SODynamicReportXML { get; set; }
        public string Value { get; set; }
    }
    /// <summary>
    /// Flags such as isCustomized, isDefault, isMandatory and isDoubleCheck are int, while
    /// toBeRemoved, checkInCustomized, removeFromDefaults and EndOfReport are bool, so each
    /// comparison must match that property's own type.
    /// </summary>
    public class Defaults
    {
        public int id { get; set; }
        public bool toBeRemoved { get; set; }
        public string columnNames { get; set; }
        public string columnValues { get; set; }
        public int isCustomized { get; set; }
        public int isCustomizedV { get; set; }
        public int HasVisibility { get; set; }
        public int isDefault { get; set; }
        public List<MandatoryFields> mandatories { get; set; }
        public bool checkInCustomized { get; set; }
        public int isDoubleCheck { get; set; }
        public int isGroupingpField { get; set; }
        public int Ordering { get; set; }
        public int isMandatory { get; set; }
        public string ExpressionString { get; set; }
        public bool removeFromDefaults { get; set; }
        public bool EndOfReport { get; set; }
    }
    public class ColumnHeaderNames
    {
        public string HeaderColumns { get; set; }
        public int Order { get; set; }
        public bool EndOfReport { get; set; }
    }
    public class FirstTextBox
    {
        public string TextBoxName { get; set; }
        public string TextBoxValue { get; set; }
        public int isGrouping { get; set; }
    }
    /// <summary>
    /// Unlike Defaults, this class keeps EndOfReport, hideFromReport and isGroupingField as int, so
    /// copying a row into Rest, whose EndOfReport is bool, needs an explicit conversion.
    /// </summary>
    public class Customized
    {
        public string merchantID { get; set; }
        public string columnName { get; set; }
        public string columnValue { get; set; }
        public int DefaultColumnID { get; set; }
        public int Ordering { get; set; }
        public int toDecrypt { get; set; }
        public int EndOfReport { get; set; }
        public int hideFromReport { get; set; }
        public int isGroupingField { get; set; }
        public int isMandatory { get; set; }
        public string AD_Key { get; set; }
        public string AD_DefaultValue { get; set; }
        public bool isAD_DefaultValueStatic { get; set; }
        public string AD_Value { get; set; }
        public int hasVisibility { get; set; }
        public string ExpressionString { get; set; }
    }
    public class AdditionalInfo
    {
        public string key { get; set; }
        public string Value { get; set; }
    }
    public class MandatoryFields
    {
        public string ColumnName { get; set; }
        public string ColumnValue { get; set; }
        public int Order { get; set; }
        public bool EndOfReport { get; set; }
    }
    /// <summary>
    /// Holds output columns in two separate lists, rests and endOfReports, each null until
    /// assigned.
    /// </summary>
    public class FinalReportData
    {
        public List<Rest> rests { get; set; }
        public List<EndOfReport> endOfReports { get; set; }
    }

    /// <summary>
    /// FromDefaults and FromCustomized are independent bools, so nothing here stops both or neither
    /// from being set.
    /// </summary>
    public class Rest
    {
        public string ColumnName { get; set; }
        public string ColumnValue { get; set; }
        public string AD_Key { get; set; }
        public string AD_DefaultValue { get; set; }
        public int HasVisibility { get; set; }
        public bool FromDefaults { get; set; }
        public bool FromCustomized { get; set; }
        public int Order { get; set; }
        public bool EndOfReport { get; set; }
        public int toDecrypt { get; set; }
    }

    /// <summary>
    /// isMandatory is a bool here, while Defaults and Customized hold isMandatory as int, so values
    /// copied from those need conversion.
    /// </summary>
    public class EndOfReport
    {
        public string ColumnName { get; set; }
        public string ColumnValue { get; set; }
        public string AD_Key { get; set; }
        public string AD_DefaultValue { get; set; }
        public int Order { get; set; }
        public bool isMandatory { get; set; }
        public int hasVisibility { get; set; }
    }
    public class VisibilityValidator
    {
        public string VisibilityColumnName { get; set; }
        public string VisibilityColumnValue { get; set; }
    }

    /// <summary>
    /// Bundles what one dynamic report needs: the column names, the values in pushedValues as a
    /// list of string lists, the ReportDetails and the auxiliary lists.
    /// </summary>
    public class DynamicSOPaymentDetails
    {
        public List<string> names { get; set; }
        public List<List<string>> pushedValues { get; set; }
        public ReportDetails reportDetailsDynamic { get; set; }
        public List<FirstTextBox> firstTextBoxes { get; set; }
        public List<Expressions> expressions { get; set; }
        public List<VisbilityColumns> visbilityColumns { get; set; }
        public List<HideFromReport> hideFromReport { get; set; }
        public List<Grouping> groupingFields { get; set; }
        /// <summary>
        /// Reuses the Grouping type, so this list and groupingFields share the same three fields.
        /// </summary>
        public List<Grouping> groupingFieldsFirstTxtBoxes { get; set; }
        public List<SOReportBuilder> SOReportBuilderList { get; set; }
        public List<hideDoubleChecked> hideDoubleCheckedList { get; set; }
        public bool GroupingExists { get; set; }
        public bool PDFReport { get; set; }
        public bool NetAmountFromProcedure { get; set; }
        public string NetAmountInTotal { get; set; }
        public bool isExistsCusMerchant { get; set; }
        public bool takeExpressionfromDefault { get; set; }

        public bool hideFromReportDoubleChecked { get; set; }
        public string ExternalImageURL { get; set; }
        public string BankName { get; set; }

        public int reportLap { get; set; }
        public int GenerateNReports { get; set; }


    }

    public class hideDoubleChecked
    {
        public string columnName { get; set; }
        public string columnValue { get; set; }
    }
    /// <summary>
    /// parentchildOrder is a plain int with no range enforced here.
    /// </summary>
    public class Grouping
    {
        public string groupingField { get; set; }
        public string groupingFieldValue { get; set; }
        public int parentchildOrder { get; set; }
    }

    public class VisbilityColumns
    {
        public string Visibilty { get; set; }
        public bool VisibiltyValue { get; set; }
    }

    public class HideFromReport
    {
        public string ColumnValue { get; set; }
    }

    public class Expressions
    {
        public string expressionField { get; set; }
        public string expressionData { get; set; }
    }

    public class SOPaymentColumnNames
    {
        public string columnNames { get; set; }
    }
}
