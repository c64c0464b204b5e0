namespace elriDor.Model
{
	/// <summary>
	/// Latest row of SMS_Config: the SMS service address and login.
	/// </summary>
	public class SMSConfig
	{
		public int ID { get; set; }
		public string SMSSender { get; set; }
		public string SMSPassword { get; set; }
		public string SMSUsername { get; set; }
		public string SMSSenderID { get; set; }
	}
}
