namespace Obtanix.DataAccess
{
    /// <summary>
    /// Handed to IFirmwareLoader.GetPlatformId by the calling program. The library calls none of
    /// its members.
    /// </summary>
    public interface INetwork
    {
    }
}
