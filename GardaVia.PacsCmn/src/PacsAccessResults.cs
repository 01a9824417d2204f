/*
 * Outcomes of an access attempt; Other is 0, the default.
 */
namespace GardaVia.PacsCmn
{
	public enum PacsAccessResults
	{
        Other = 0,
		Unknown = 1,
		Granted = 2,
		Denied = 3
	}
}
