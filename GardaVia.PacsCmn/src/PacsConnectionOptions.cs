/*
 * Base connection settings for encryption and privileges, which providers can override.
 */
namespace GardaVia.PacsCmn
{
    public abstract class PacsConnectionOptions
    {
        public virtual bool UseEncryption { get; set; }
        public virtual bool EnablePrivileges { get; set; }
    }
}
