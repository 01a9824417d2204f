/*
 * Access level identified by id and name, with a lookup of its segment.
 */
namespace GardaVia.PacsCmn
{
    public interface IAccessLevel : IAccessControlBaseObject
	{
		string Id { get; set; }
		string Name { get; set; }
		ISegment GetSegment();
	}
}
