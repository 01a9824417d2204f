/*
 * Badge type identified by id and name.
 */
namespace GardaVia.PacsCmn
{
	public interface IBadgeType
	{
		string Id { get; set; }
		string Name { get; set; }
	}
}
