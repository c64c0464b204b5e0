/*
 * The RT job fills one for each failed transaction and passes it to pushBOModuleNotification.
 */
namespace elriDor.Model
{
	/// <summary>
	/// A back-office notification.
	/// </summary>
	public class ModuleNotification
	{
		public string subject { get; set; }
		public string body { get; set; }
		public string module_name { get; set; }
		public System.DateTime date { get; set; }
		public int priority { get; set; }
	}
}
