/*
 * Test double for the device side of a load. Each device call appends a short text to Calls, then
 * calls the matching firmware callback straight away. The whole load therefore runs as nested
 * calls inside Firmware.Load, and the test compares Calls afterwards. Firmware must be set before
 * the load starts, since every answer goes through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;

namespace Obtanix.Firmware.Tests
{
    /// <summary>
    /// The calling program's part: records each call the firmware makes and answers it at once.
    /// A Write to FailAt throws, as a device that rejects the block would.
    /// </summary>
    internal sealed class RecordingLoader : IFirmwareLoader
    {
        public readonly List<string> Calls = new List<string>();
        public IFirmware Firmware;
        /// <summary>
        /// Null never equals an address, so no Write fails unless this is set.
        /// </summary>
        public uint? FailAt;

        public bool StartedLoading
        {
            get { throw new NotSupportedException(); }
        }

        public void GetPlatformId(IFirmware firmware, INetwork network, ISession session, Action platformIdMatched, Action platformIdMismatched)
        {
            throw new NotSupportedException();
        }

        public void StartLoading(Action<String> firmwareLoadingStateChange, Action<IProgrammingSecurityLoginOperationFactory> requestSecurityLogIn, Action<int> firmwareWrite, Action clearCachedDeviceNetworkId)
        {
            throw new NotSupportedException();
        }

        public bool IsCompatible(IFirmware firmware)
        {
            throw new NotSupportedException();
        }

        public void ContinueLoadAfterSecurityLogin()
        {
            throw new NotSupportedException();
        }

        public void SignalFailed(String failure)
        {
            // Records no reason text, so tests check only that a failure was signalled and where
            // it falls in the sequence.
            Calls.Add("Failed");
        }

        public void PrepareForLoading(uint beginAddress, uint endAddress)
        {
            // Addresses print as unpadded hex, e.g. 0x1FFF as 1FFF; byte counts print in decimal.
            Calls.Add($"Prepare {beginAddress:X} {endAddress:X}");
            Firmware.PrepareFinished();
        }

        public void WriteSoftBoot(uint address, byte[] data, int byteCount)
        {
            Calls.Add($"SoftBoot {address:X} {byteCount}");
            Firmware.WriteFinished();
        }

        public void StartSoftBoot()
        {
            Calls.Add("StartSoftBoot");
            Firmware.SoftbootStarted();
        }

        public void Write(uint address, byte[] data, int byteCount)
        {
            // Throws before recording, so the rejected address never appears in Calls.
            if (address == FailAt)
            {
                throw new IOException("Device rejected the block.");
            }
            Calls.Add($"Write {address:X} {byteCount}");
            // Answering inside the call means the next Write starts before this one returns, so
            // the stack deepens with each block.
            Firmware.WriteFinished();
        }

        public void FinishLoad()
        {
            Calls.Add("Finish");
        }

        public void Dispose()
        {
        }
    }
}
