namespace elriDor.Model
{
	/// <summary>
	/// An active wallet with its owner and limits.
	/// </summary>
	public class Wallet
	{
		public string FullName { get; set; }
		public string MobileNo { get; set; }
		public string Number { get; set; }
		public string Type { get; set; }
		public int UserID { get; set; }
		public decimal MaxBalanceAmount { get; set; }
		public decimal MaxMonthlyAmountReceived { get; set; }
		public decimal MaxDailyAmountReceived { get; set; }
		public decimal MaxWeeklyAmountReceived { get; set; }
	}
}
