namespace Obtanix.DataAccess.Security
{
    /// <summary>
    /// Passed by the loader to the security log-in callback of IFirmwareLoader.StartLoading. The
    /// library calls none of its members.
    /// </summary>
    public interface IProgrammingSecurityLoginOperationFactory
    {
    }
}
