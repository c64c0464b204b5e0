namespace elriDor.Model
{
	/// <summary>
	/// Latest row of SysConfig: who is alerted.
	/// </summary>
	public class SysConfig
	{
		public int ID { get; set; }
		public string mobileNbrsToAlert { get; set; }
		public string emailsToAlert { get; set; }
		public string ixriRioOpEmail { get; set; }
		public string ixriRioITEmail { get; set; }
	}
}
