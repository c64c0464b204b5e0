/*
 * RT loads these through getMerchantPaymentsHistory and rewrites several fields in place before
 * handing each one to initiatePayment.
 */
namespace elriDor.Model
{
	/// <summary>
	/// One merchant transaction, or one grouped payout of a standing order.
	/// </summary>
	public class SOPaymentRecord
	{
		public int MerchantID { get; set; }
		public int SOID { get; set; }
		public int SOMinAmount_LimitDays { get; set; }
		/// <summary>
		/// Decimal text; RT parses it and writes back the amount less Tips.
		/// </summary>
		public string Amount { get; set; }
		public string BeneficiaryAccount { get; set; }
		public string BeneficiaryName { get; set; }
		public string Country { get; set; }
		public string Currency { get; set; }
		public string AgreementEffectDate { get; set; }
		public string CommissionExpiryDate { get; set; }
		public string CommissionAgreementEffectDate { get; set; }
		public string TranType { get; set; }
		public string SenderName { get; set; }
		public string DebitAccountNumber { get; set; }
		public string ExecutionDateOfPayment { get; set; }
		public string PurposeOfPaymentCode { get; set; }
		/// <summary>
		/// RT copies the original into MapToTrans and replaces it with MerchantID followed by the
		/// time as HHmmssfff.
		/// </summary>
		public string TransactionUniqueNumber { get; set; }
		public string PaymentDetails { get; set; }
		public string ReceiverPhone { get; set; }
		public string PhiloCardType { get; set; }
		public string TrxDate { get; set; }
		public string BankBIC { get; set; }
		public string BankName { get; set; }
		public string BeneficiaryBank { get; set; }
		public string ChargingOption { get; set; }
		public string MapToTrans { get; set; }
		public string SOType { get; set; }
		/// <summary>
		/// Loaded as a percentage rate; RT replaces it with the commission amount unless
		/// isStaticCommission is set.
		/// </summary>
		public decimal Commission { get; set; }
		public decimal Tips { get; set; }
		public decimal RealCommission { get; set; }
		/// <summary>
		/// Zero means no cap; otherwise the rate applies only while the merchant's cumulated
		/// commission stays at or below this value.
		/// </summary>
		public decimal CommissionLimit { get; set; }
		public decimal PhiloDiscount { get; set; }
		public decimal fee { get; set; }
		public bool isWalletSO { get; set; }
		public bool isStaticCommission { get; set; }
		public bool isPrepaid { get; set; }
		public System.DateTime LastSOExecutionDate { get; set; }
	}
}
