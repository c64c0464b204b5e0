namespace elriDor.Model
{
	/// <summary>
	/// One bank API call and its outcome.
	/// </summary>
	public class RestAPIRequest
	{
		public string methodType { get; set; }
		public string URL { get; set; }
		public string contentType { get; set; }
		public string body { get; set; }
		public string response { get; set; }
		public string httpStatus { get; set; }
		public System.Collections.Generic.Dictionary<string, string> headers { get; set; }
		public bool requireAuthorization { get; set; }
	}
}
