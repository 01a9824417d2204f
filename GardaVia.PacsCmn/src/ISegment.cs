/*
 * Segment identified by id and name.
 */
namespace GardaVia.PacsCmn
{
	public interface ISegment
	{
		string Id { get; set; }
		string Name { get; set; }
	}
}
