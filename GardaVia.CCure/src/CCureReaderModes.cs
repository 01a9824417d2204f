/*
 * Operating modes a card reader can be in, with Unknown first, so it is the default value.
 */
namespace GardaVia.CCure
{
    public enum CCureReaderModes
    {
        Unknown,
        Unlocked,
        Locked,
        Secure
    }
}
