namespace elriDor.Model
{
	/// <summary>
	/// Reply of the initiate, submit and get payment calls; the nested parts are kept as parsed JSON.
	/// </summary>
	public class PaymentResponse
	{
		public string PaymentId { get; set; }
		public string PaymentStatus { get; set; }
		public string PaymentIBAN { get; set; }
		public string ContactPhoneNumber { get; set; }
		public decimal TotalAmount { get; set; }
		public string TotalAmountCCY { get; set; }
		public string ExchangeRate { get; set; }
		public string ExpiryDate { get; set; }
		public string ResponseMessage { get; set; }
		public object BeneficiaryDetails { get; set; }
		public object TransactionDetails { get; set; }
		public object Charges { get; set; }
		public object TransactionHistoryList { get; set; }
		public object Authorization { get; set; }
	}
}
