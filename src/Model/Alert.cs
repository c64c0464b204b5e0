namespace elriDor.Model
{
	/// <summary>
	/// A notified alert.
	/// </summary>
	public class Alert
	{
		public string Description { get; set; }
		public string Generator { get; set; }
		public string Identifier { get; set; }
	}
}
