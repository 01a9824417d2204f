/*
 * Validation results valued 0, 1, 2 and 4, each nonzero value a distinct bit.
 */
namespace GardaVia.Licensing
{
    public enum ValidationStatus
    {
        UNDEFINED = 0x00000000,
        VALID = 0x00000001,
        INVALID = 0x00000002,
        CRACKED = 0x00000004
    }
}
