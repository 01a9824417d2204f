/*
 * Named group of doors.
 */
namespace GardaVia.PacsCmn
{
	using System.Collections.Generic;

    public interface IDoorGroup : IAccessControlBaseObject
	{
		string Id { get; set; }
		string Name { get; set; }
		List<IDoor> Doors { get; set; }
	}
}
