namespace GardaVia.LnlOpenAccess
{
	public class AuthenticateRequest
	{
		private string _directoryID;

		public string user_name { set; get; }
		public string password { set; get; }
		public string directory_id
		{
			set
			{
				// append id to the guid if it is not there.
				if (value.StartsWith("id"))
				{
					_directoryID = value;
				}
				else
				{
					_directoryID = "id" + value;
				}
			}
			get
			{
				return _directoryID;
			}
		}
	}
}
