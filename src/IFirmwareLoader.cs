/*
 * Operations a loader exposes to firmware objects. The SCP and WAPP firmware classes drive it
 * through PrepareForLoading, WriteSoftBoot, StartSoftBoot, Write, FinishLoad and SignalFailed.
 * They advance only when their PrepareFinished, WriteFinished or SoftbootStarted methods are
 * called back.
 */
#pragma warning disable 1591 // Disable Usage Warning of undocumented interface

using System;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;

namespace Obtanix.Firmware
{
    
    public interface IFirmwareLoader : IDisposable
    {
        bool StartedLoading { get; }
        void GetPlatformId(IFirmware firmware, INetwork network, ISession session, Action platformIdMatched, Action platformIdMismatched);
        void StartLoading(Action<String> firmwareLoadingStateChange, Action<IProgrammingSecurityLoginOperationFactory> requestSecurityLogIn, Action<int> firmwareWrite, Action clearCachedDeviceNetworkId);
        bool IsCompatible(IFirmware firmware);
        void ContinueLoadAfterSecurityLogin();
        void SignalFailed(String failure);
        void PrepareForLoading(uint beginAddress, uint endAddress);
        void WriteSoftBoot(uint address, byte[] data, int byteCount);
        void StartSoftBoot();
        /// <summary>
        /// Callers fill byteCount differently: ScpFirmware passes the running total of bytes sent
        /// so far, while WAppFirmware passes the length of the block being written.
        /// </summary>
        void Write(uint address, byte[] data, int byteCount);
        void FinishLoad();
    }
}
