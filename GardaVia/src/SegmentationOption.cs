/*
 * Segmentation levels, with NotEnabled as zero and therefore the default value.
 */
namespace GardaVia
{
    public enum SegmentationOption
    {
        NotEnabled = 0,
        HardwareOnly = 1,
        HardwareAndCardholder = 2
    }
}
