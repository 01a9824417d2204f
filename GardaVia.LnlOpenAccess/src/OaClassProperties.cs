/*
 * Generic class accepting only OpenAccessBaseObject types; it declares no members.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
	public class OaClassProperties<T> where T : OpenAccessBaseObject
	{
	}
}
