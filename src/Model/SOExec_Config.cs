/*
 * RTWorkProcess reads the latest row on every tick and copies every field except id, dateCreated
 * and dateTreated into its Global instance.
 */
namespace elriDor.Model
{
	/// <summary>
	/// Latest row of SOExec_Config: the jobs' delays, hours and days.
	/// </summary>
	public class SOExec_Config
	{
		public int id { get; set; }
		public int srv_EOBDMsTimeDelay { get; set; }
		/// <summary>
		/// RT tick interval in ms; zero is treated like a missing row, and the tick then waits
		/// defaultRTTimerDelay.
		/// </summary>
		public int srv_RTMsTimeDelay { get; set; }
		public int srv_ScheduledMsTimeDelay { get; set; }
		public int srv_RecMsTimeDelay { get; set; }
		public int srv_EOWMsTimeDelay { get; set; }
		public int srv_EOMMsTimeDelay { get; set; }
		public int srv_EODMsTimeDelay { get; set; }
		public System.DateTime dateCreated { get; set; }
		public System.DateTime dateTreated { get; set; }
		public int srv_minutesToNotifyMaintenance { get; set; }
		public bool srv_autoSwitch { get; set; }
		public string EOBDTime { get; set; }
		public string EOWTime { get; set; }
		public string ScheduledTime { get; set; }
		public string EODTime { get; set; }
		/// <summary>
		/// Parsed by RT as an hour: other-bank transfers go out until that hour ends, e.g. "15"
		/// allows up to 15:59.
		/// </summary>
		public string ExtTrsfTime { get; set; }
		public string EOMTime { get; set; }
		public string EOWDay { get; set; }
		public int EOMDay { get; set; }
		public string ContactPhoneNumber { get; set; }
	}
}
