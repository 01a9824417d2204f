/*
 * Clustering modes, with None as zero and therefore the default value.
 */
namespace GardaVia.Configuration
{
    public enum ClusteringType
    {
        None = 0,
        Microsoft = 1,
        NEC
    }
}
