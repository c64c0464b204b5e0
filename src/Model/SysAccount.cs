namespace elriDor.Model
{
	/// <summary>
	/// A system account; AccountNo is AES text.
	/// </summary>
	public class SysAccount
	{
		public string Description { get; set; }
		public string AccountNo { get; set; }
	}
}
