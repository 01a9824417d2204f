/*
 * Holds one row of SQL_QUERY: each row pairs a device group with one linked reader, so a group
 * with several readers yields several rows.
 */
namespace GardaVia.LnlOpenAccess
{
	public class DbReaderGroup
	{
		/// <summary>
		/// The group ID is cast to nvarchar to fit the string Id; only groups with TYPE 0 are read,
		/// and rows stay ordered by group ID.
		/// </summary>
		public const string SQL_QUERY = @"SELECT CAST(dg.DEVICEGROUPID AS nvarchar(64)) AS [ID], dg.NAME AS [GROUPNAME], dgl.PANELID, DGL.DEVICEID AS READERID, r.READERDESC AS READERNAME
			FROM DEVICE_GROUP dg
			INNER JOIN DEVICE_GROUP_LINK dgl on dg.DEVICEGROUPID = dgl.DEVICEGROUPID
			INNER JOIN READER r on r.PANELID = dgl.PANELID and r.READERID = dgl.DEVICEID
			WHERE dg.TYPE = 0
			ORDER BY dg.DEVICEGROUPID";

		public string Id { get; set; }
		public string GroupName { get; set; }
		public int PanelId { get; set; }
		public int ReaderId { get; set; }
		public string ReaderName { get; set; }
	}
}
