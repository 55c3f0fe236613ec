/*
 * Runs a firmware load from the console. Load hands this loader to the firmware. Each device call
 * the firmware makes (prepare, soft-boot write, soft-boot start, write) is printed and stores the
 * matching firmware callback in _answer instead of calling it. Load's loop then runs that
 * callback, which makes the next device call and stores the next answer. The loop stops once a
 * call such as FinishLoad or SignalFailed leaves nothing stored.
 */
using System;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;

namespace Obtanix.Firmware.Examples
{
    /// <summary>
    /// Stand-in for the calling program's device loader: it prints each call the firmware makes
    /// and answers it as soon as that call returns. The members that no firmware calls throw
    /// NotSupportedException.
    /// </summary>
    public sealed class ConsoleLoader : IFirmwareLoader
    {
        private readonly IFirmware _firmware;
        /// <summary>
        /// Holds the one firmware callback still to run; null ends Load's loop.
        /// </summary>
        private Action _answer;

        public ConsoleLoader(IFirmware firmware)
        {
            _firmware = firmware;
        }

        /// <summary>
        /// Starts the load and gives each answer in turn, so a long file does not deepen the stack.
        /// </summary>
        public void Load()
        {
            // The firmware's first device call returns before its answer runs, so the load carries
            // on only through the stored answer, never through a nested call.
            _firmware.Load(this);
            while (_answer != null)
            {
                // _answer is cleared before the callback runs because the callback may store the
                // next answer. Clearing it afterwards would wipe that answer and end the load
                // early.
                var answer = _answer;
                _answer = null;
                answer();
            }
        }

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

        /// <summary>
        /// Stores no answer, so Load's loop ends after a failure.
        /// </summary>
        public void SignalFailed(String failure)
        {
            Console.WriteLine("SignalFailed: " + failure);
        }

        public void PrepareForLoading(uint beginAddress, uint endAddress)
        {
            // Addresses print as eight hex digits, e.g. 0x1000 as 00001000.
            Console.WriteLine("PrepareForLoading " + beginAddress.ToString("X8") + " to " + endAddress.ToString("X8"));
            _answer = _firmware.PrepareFinished;
        }

        public void WriteSoftBoot(uint address, byte[] data, int byteCount)
        {
            Console.WriteLine("WriteSoftBoot " + address.ToString("X8") + ", " + data.Length + " bytes, byteCount " + byteCount);
            // A soft-boot write is answered with the same WriteFinished callback as an application
            // write.
            _answer = _firmware.WriteFinished;
        }

        public void StartSoftBoot()
        {
            Console.WriteLine("StartSoftBoot");
            // SoftbootStarted is the answer that lets the firmware go on to the application
            // writes.
            _answer = _firmware.SoftbootStarted;
        }

        public void Write(uint address, byte[] data, int byteCount)
        {
            Console.WriteLine("Write " + address.ToString("X8") + ", " + data.Length + " bytes, byteCount " + byteCount);
            _answer = _firmware.WriteFinished;
        }

        public void FinishLoad()
        {
            // Stores no answer, so the loop ends when the load completes.
            Console.WriteLine("FinishLoad");
        }

        /// <summary>
        /// Holds no resources; Program's using block disposes the firmware, not this loader.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
