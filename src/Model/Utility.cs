namespace elriDor.Model
{
	/// <summary>
	/// A row of Utilities: one API setting for test or production.
	/// </summary>
	public class Utility
	{
		public int id { get; set; }
		public string utilityKey { get; set; }
		public string utilityValue { get; set; }
		public bool isProduction { get; set; }
	}
}
