namespace elriDor.Model
{
	/// <summary>
	/// Bank API token; expires_in holds seconds from the API, then an absolute yyyyMMddHHmmssfff time.
	/// </summary>
	public class Token
	{
		public string access_token { get; set; }
		public string expires_in { get; set; }
		public string refresh_Token { get; set; }
		public string scope { get; set; }
		public string token_type { get; set; }
		public string consented_on { get; set; }
		public string refresh_token_expires_in { get; set; }
	}
}
