namespace elriDor.Model
{
	/// <summary>
	/// Russian transfer details of a beneficiary.
	/// </summary>
	public class Russia
	{
		public string BenBankCentralBankAccount { get; set; }
		public string BeneficiaryType { get; set; }
		public string BIKCode { get; set; }
		public string IIN { get; set; }
		public string KPP { get; set; }
		public string VOCode { get; set; }
	}
}
