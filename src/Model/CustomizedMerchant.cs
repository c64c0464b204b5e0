namespace elriDor.Model
{
	/// <summary>
	/// A merchant's SO report customizations.
	/// </summary>
	public class CustomizedMerchant
	{
		public int MerchantID { get; set; }
		public string ObjectFormat { get; set; }
		public System.Collections.Generic.Dictionary<string, string> SOReportCustomizations { get; set; }
	}
}
