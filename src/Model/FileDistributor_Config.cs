/*
 * Plain settings holder for an FTP host, port, user name and password.
 */
namespace elriDor.Model
{
	public class FileDistributor_Config
	{
		public string FTPHost { get; set; }
		public int FTPPort { get; set; }
		public string FTPUserName { get; set; }
		public string FTPPassword { get; set; }
	}
}
