/*
 * Data holder for one bank payment: payer IBAN and phone, amount and currency, beneficiary,
 * identifiers, value date and charging option.
 */
namespace elriDor.Model
{
	/// <summary>
	/// Body of the initiate payment call.
	/// </summary>
	public class PaymentRequest
	{
		public BeneficiaryDetails BeneficiaryDetails { get; set; }
		public string ChargingOption { get; set; }
		public string ContactPhoneNumber { get; set; }
		public string DetailsofPayment { get; set; }
		public string EndToEndId { get; set; }
		public string InstrId { get; set; }
		/// <summary>
		/// Only the amount is a number; every other field, ValueDate included, is text.
		/// </summary>
		public decimal InstructedAmount { get; set; }
		public string InstructedCCY { get; set; }
		public string IntermediaryBankBIC { get; set; }
		public string PaymentIBAN { get; set; }
		public string ValueDate { get; set; }
	}
}
