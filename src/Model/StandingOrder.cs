/*
 * RT fills one per paid transaction, with TotalNbrOfRecords 1 and an empty XLSFilePath, and passes
 * it to pushStandingOrder.
 */
namespace elriDor.Model
{
	/// <summary>
	/// An SO history row whose bank payment is polled by Rec.
	/// </summary>
	public class StandingOrder
	{
		public int ID { get; set; }
		public int MerchantID { get; set; }
		public int MerchantSOID { get; set; }
		public int TotalNbrOfRecords { get; set; }
		public string IBAN { get; set; }
		public string SOType { get; set; }
		public string MapToTrans { get; set; }
		public string XLSFilePath { get; set; }
		public string SOUniqueNumber { get; set; }
		public string PaymentId { get; set; }
		public string PaymentStatus { get; set; }
		/// <summary>
		/// In RT, the bill amount less commission and fee, since tips are taken off and added back:
		/// 100 with tips 5, commission 1 and fee 0.5 gives 98.5.
		/// </summary>
		public decimal TotalAmount { get; set; }
		public decimal TotalFee { get; set; }
		public decimal TotalCommission { get; set; }
		public System.DateTime DateCreated { get; set; }
		public bool IsExecuted { get; set; }
	}
}
