using System;
using Obtanix.DataAccess;

namespace Obtanix.Firmware
{
    /// <summary>
    /// Interface to be implemented by any firmware class.  A firmware class
    /// is basically a wrapper around some sort of firmware instructions
    /// (e.g. SCP file, WAPP file, etc.). 
    /// </summary>
    public interface IFirmware : IDisposable
    {
        int TotalApplicationBytes { get; }
        int TotalSoftBootBytes { get; }
        String SidId { get; }
        bool IsCompatible(String platformId);
        bool RequiresSoftBootLoading { get; }
        
        /// <summary>
        /// Called by firmware loader if the platform IDs match and the 
        /// soft boot has been sent and parsed properly.
        /// </summary>
        void SoftbootStarted();
        
        /// <summary>
        /// Starts a load. The loader answers through PrepareFinished, WriteFinished and, when soft
        /// boot is required, SoftbootStarted, and each answer makes the firmware send the next
        /// step.
        /// </summary>
        void Load(IFirmwareLoader firmwareLoader);        
        void PrepareFinished();
        void WriteFinished();
        bool AllBlocksLoaded();
    }
}
