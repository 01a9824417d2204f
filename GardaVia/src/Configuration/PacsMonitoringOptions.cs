/*
 * Which event kinds to monitor, or query only, numbered zero to three.
 */
namespace GardaVia.Configuration
{
    public enum PacsMonitoringOptions
    {
        HardwareSoftwareEvents = 0,
        HardwareEvents = 1,
        SoftwareEvents = 2,
        QueryOnly = 3,
    }
}
