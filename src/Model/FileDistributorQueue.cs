/*
 * Plain data holder pairing a decimal FID with a file name; it has no behaviour.
 */
namespace elriDor.Model
{
	public class FileDistributorQueue
	{
		public decimal FID { get; set; }
		public string FileName { get; set; }
	}
}
