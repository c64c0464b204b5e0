/*
 * Plain data holder carrying a decimal FID, a file name and strPath.
 */
namespace elriDor.Model
{
	public class FileToPush
	{
		public decimal FID { get; set; }
		public string FileName { get; set; }
		public string strPath { get; set; }
	}
}
