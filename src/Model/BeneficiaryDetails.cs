/*
 * Nested in PaymentRequest as its BeneficiaryDetails: the payee's name, address and IBAN, the
 * payee's bank, and a Russia block of Russian transfer codes.
 */
namespace elriDor.Model
{
	/// <summary>
	/// The beneficiary of a payment request.
	/// </summary>
	public class BeneficiaryDetails
	{
		public string BeneficiaryAddress { get; set; }
		public string BeneficiaryBankAddress { get; set; }
		public string BeneficiaryBankBIC { get; set; }
		public string BeneficiaryName { get; set; }
		public string BeneficiaryBankBranch { get; set; }
		public string BeneficiaryBankName { get; set; }
		public string BeneficiaryIBAN { get; set; }
		public Russia Russia { get; set; }
	}
}
