/*
 * Holds a WAPP firmware image, made of a soft boot block plus ordered application blocks, and
 * drives an IFirmwareLoader through a load with a small state machine. Load asks the loader to
 * prepare the application range, and PrepareFinished sends the soft boot block. The first
 * WriteFinished then starts the soft boot, and SoftbootStarted sends block 0. Each later
 * WriteFinished sends the next block until the last one completes and FinishLoad is called. The
 * class serializes itself through ISerializable, and GetData, SetData and GetNullTerminatedAscii
 * read and patch bytes by address across blocks that meet end to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections;
using Obtanix.DataAccess;

namespace Obtanix.Firmware
{
    /// <summary>
    /// This class defines a WAPP firmware package. It is a standalone
    /// class and can be persisted by serialization.
    /// </summary>
    [Serializable]
    public class WAppFirmware : IFirmware, ISerializable
    {
        /// <summary>
        /// A value type whose copies share one Data array, so bytes written through a copy land in
        /// the stored block.
        /// </summary>
        [Serializable]
        public struct DataBlock
        {
            public UInt32 Address;
            public Byte[] Data;

            public DataBlock(UInt32 address, Byte[] data)
            {
                Address = address;
                Data = data;
            }
        }

        /// <summary>
        /// Which loader callback is expected next. Initial is the default after construction or
        /// deserialization, and it is restored only when the last block's write finishes.
        /// </summary>
        enum State
        {
            Initial,
            WaitingForPrepareFinished,
            WaitingForSoftBootWriteFinished,
            WaitingForSoftBootStart,
            WaitingForWriteFinished
        };

        private State _currentState;
        private readonly String _sidId;
        private readonly IEnumerable<String> _platformIds;
        private readonly DataBlock _softBootDataBlock;
        private readonly DataBlock[] _applicationDataBlocks;
        private IFirmwareLoader _firmwareLoader;
        /// <summary>
        /// Index of the block being written. It stays at the array length after a completed load,
        /// and Load sets it back to 0.
        /// </summary>
        private int _currentApplicationDataBlock = 0;

        /// <summary>
        /// Arguments are stored without checks. Load needs at least one application block, and
        /// TotalSoftBootBytes needs soft boot data.
        /// </summary>
        public WAppFirmware(String sidId, IEnumerable<String> platformIds, DataBlock softBootDataBlock,
            DataBlock[] applicationDataBlocks)
        {
            _sidId = sidId;
            _platformIds = platformIds;
            _softBootDataBlock = softBootDataBlock;
            _applicationDataBlocks = applicationDataBlocks;
        }

        #region IFirmware Members

        public void Dispose()
        {
            _firmwareLoader = null;
        }

        /// <summary>
        /// Deserialize constructor for use by IFormatter.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public WAppFirmware(SerializationInfo info, StreamingContext context)
        {
            _sidId = info.GetString("_sidId");
            try
            {
                // GetValue throws when the name is absent, and the catch relies on that to fall
                // back to a single-entry list. Fields not read here, the state and the block
                // index, keep their defaults, so deserialized firmware starts at Initial.
                _platformIds = (String[])info.GetValue("_platformIds", typeof(String[]));
            }
            catch
            {
                // Older files only have _platformId.
                _platformIds = new[] { info.GetString("_platformId") };
            }
            _applicationDataBlocks = (DataBlock[])info.GetValue("_applicationDataBlocks", typeof(DataBlock[]));
            _softBootDataBlock = (DataBlock)info.GetValue("_softBootDataBlock", typeof(DataBlock));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_sidId", _sidId);
            // Stored as a String[] so the deserializing constructor can read it back with that
            // type and the binder can resolve it.
            info.AddValue("_platformIds", _platformIds.ToArray());
            info.AddValue("_applicationDataBlocks", _applicationDataBlocks);
            info.AddValue("_softBootDataBlock", _softBootDataBlock);
        }

        public int TotalApplicationBytes
        {
            get
            {
                // Recomputed on every call by summing the lengths of all application blocks.
                return GetTotalBytes(_applicationDataBlocks);
            }
        }

        private int GetTotalBytes(DataBlock[] dataBlocks)
        {
            var totalBytes = 0;
            Array.ForEach(dataBlocks, dataBlock => totalBytes += dataBlock.Data.Length);
            return totalBytes;
        }

        public int TotalSoftBootBytes
        {
            get { return _softBootDataBlock.Data.Length; }
        }

        public String SidId
        {
            get
            {
                return _sidId;
            }
        }

        public bool IsCompatible(String platformId)
        {
            return _platformIds.Contains(platformId);
        }

        public void Load(IFirmwareLoader firmwareLoader)
        {
            // Load can start only from Initial, so it can run again only after a load that reached
            // FinishLoad.
            VerifyCurrentStateIs(State.Initial);
            _firmwareLoader = firmwareLoader;
            _currentApplicationDataBlock = 0;
            // The prepared range starts at block 0's address and spans the total of all block
            // lengths. For example, block 0 at 0x8000 with blocks of 0x200 and 0x100 bytes gives
            // 0x8000 to 0x8300; gaps between blocks are not added.
            _currentState = State.WaitingForPrepareFinished;

            // Pass the appliction's begin/end addresses to the firmware loader.
            _firmwareLoader.PrepareForLoading(
                _applicationDataBlocks[0].Address,
                _applicationDataBlocks[0].Address + (UInt32)TotalApplicationBytes);
        }

        public bool RequiresSoftBootLoading
        {
            get { return true; }
        }

        public void PrepareFinished()
        {
            VerifyCurrentStateIs(State.WaitingForPrepareFinished);
            // The state changes before the loader is called, so a WriteFinished arriving from
            // inside WriteSoftBoot is already expected.
            _currentState = State.WaitingForSoftBootWriteFinished;
            _firmwareLoader.WriteSoftBoot(_softBootDataBlock.Address, _softBootDataBlock.Data, _softBootDataBlock.Data.Length);
        }

        public void WriteFinished()
        {
            // Calls that arrive in any other state are ignored.
            if (_currentState == State.WaitingForSoftBootWriteFinished)
            {
                _currentState = State.WaitingForSoftBootStart;
                _firmwareLoader.StartSoftBoot();
            }
            else if (_currentState == State.WaitingForWriteFinished)
            {
                // With three blocks, each finished write moves the index 0→1 and 1→2 and sends
                // that block. After the third write the index becomes 3, which equals the length,
                // so the load ends.
                _currentApplicationDataBlock++;
                if (_applicationDataBlocks.Length != _currentApplicationDataBlock)
                {
                    _firmwareLoader.Write(_applicationDataBlocks[_currentApplicationDataBlock].Address,
                        _applicationDataBlocks[_currentApplicationDataBlock].Data,
                        _applicationDataBlocks[_currentApplicationDataBlock].Data.Length);
                }
                else
                {
                    // Reset before FinishLoad so a new Load is accepted even if it starts from
                    // inside that call.
                    _currentState = State.Initial;
                    _firmwareLoader.FinishLoad();
                }
            }
        }

        /// <summary>
        /// There is no state check. It sends the block at the current index, which Load set to 0.
        /// </summary>
        public void SoftbootStarted()
        {
            // This sends block 0.
            _currentState = State.WaitingForWriteFinished;
            _firmwareLoader.Write(_applicationDataBlocks[_currentApplicationDataBlock].Address,
                        _applicationDataBlocks[_currentApplicationDataBlock].Data,
                        _applicationDataBlocks[_currentApplicationDataBlock].Data.Length);
        }

        public bool AllBlocksLoaded()
        {
            // True only while the index is on the last block, that is, while its write is
            // outstanding; after FinishLoad the index equals the length and this is false again.
            return (_currentApplicationDataBlock == _applicationDataBlocks.Length - 1);
        }

        /// <summary>
        /// Same scan as the SCP document, over the application blocks. With a block at 0x100
        /// holding 41 42 and the next at 0x102 holding 43 00, address 0x100 counts 2 bytes, then 1,
        /// and returns "ABC". A string exactly maximumLength long is accepted.
        /// </summary>
        public String GetNullTerminatedAscii(uint address, uint maximumLength)
        {
            var length = -1;
            var currentOffset = 0U;
            var dataAddressIterator = FindData(address, out var dataIndex);
            do
            {
                var dataBlock = (DataBlock)dataAddressIterator.Current;
                length = Array.IndexOf(dataBlock.Data, (byte)0, (int)dataIndex);
                if (length >= 0)
                {
                    currentOffset += (uint)(length - dataIndex);
                    if (currentOffset > maximumLength)
                    {
                        throw new ArgumentException("WAppFirmware.GetNullTerminatedAscii; maximum length exceeded.");
                    }
                    return System.Text.Encoding.ASCII.GetString(GetData(address, currentOffset));
                }
                currentOffset += (uint)dataBlock.Data.Length - dataIndex;
                if (currentOffset > maximumLength)
                {
                    throw new ArgumentException("WAppFirmware.GetNullTerminatedAscii; maximum length exceeded.");
                }
                if (!dataAddressIterator.MoveNext() || (((DataBlock)dataAddressIterator.Current).Address != dataBlock.Address + dataBlock.Data.Length))
                {
                    throw new ArgumentException("WAppFirmware.GetNullTerminatedAscii; data spans non-contiguous write commands.");
                }
                dataIndex = 0U;
            }
            while (true);
        }

        /// <summary>
        /// The array's enumerator is non-generic, so each block comes back boxed and callers cast
        /// it. Blocks are scanned in array order, and the first one covering address wins.
        /// </summary>
        private IEnumerator FindData(uint address, out uint dataIndex)
        {
            dataIndex = 0U;
            var addressEnumerator = _applicationDataBlocks.GetEnumerator();
            while (addressEnumerator.MoveNext())
            {
                var dataBlock = (DataBlock)addressEnumerator.Current;
                if ((address >= dataBlock.Address) && (address < (dataBlock.Address + (uint)dataBlock.Data.Length)))
                {
                    dataIndex = address - dataBlock.Address;
                    return addressEnumerator;
                }
            }
            throw new ArgumentException("WAppFirmware.FindData; invalid address.");
        }

        /// <summary>
        /// Copies length bytes starting at address, continuing only into blocks that start exactly
        /// where the previous one ended. A zero length returns an empty array once the address is
        /// found.
        /// </summary>
        public byte[] GetData(uint address, uint length)
        {
            var dataAddressIterator = FindData(address, out var dataIndex);
            var buffer = new byte[length];
            var bufferStart = 0U;
            var remainingLength = length;
            do
            {
                var dataBlock = (DataBlock)dataAddressIterator.Current;
                var copied = Math.Min(remainingLength, (uint)dataBlock.Data.Length - dataIndex);
                Array.Copy(dataBlock.Data, dataIndex, buffer, bufferStart, copied);
                remainingLength -= copied;
                if (remainingLength <= 0U)
                {
                    break;
                }
                bufferStart += copied;
                dataIndex = 0U;
                if (!dataAddressIterator.MoveNext() || (((DataBlock)dataAddressIterator.Current).Address != dataBlock.Address + dataBlock.Data.Length))
                {
                    throw new ArgumentException("WAppFirmware.GetData; data spans non-contiguous write commands.");
                }
            }
            while (true);
            return buffer;
        }


        /// <summary>
        /// Overwrites existing block bytes in place and cannot extend a block or bridge a gap. On a
        /// gap it throws, but bytes already copied into earlier blocks stay changed.
        /// </summary>
        public void SetData(uint address, byte[] data)
        {
            var dataAddressIterator = FindData(address, out var dataIndex);
            var sourceIndex = 0;
            var remainingLength = (uint)data.Length;
            do
            {
                var dataBlock = (DataBlock)dataAddressIterator.Current;
                var copied = Math.Min(remainingLength, (uint)dataBlock.Data.Length - dataIndex);
                // dataBlock is a copy of the struct, but its Data refers to the stored array, so
                // the stored block is modified.
                Array.Copy(data, sourceIndex, dataBlock.Data, dataIndex, copied);
                remainingLength -= copied;
                if (remainingLength <= 0U)
                {
                    break;
                }
                sourceIndex += (int)copied;
                dataIndex = 0U;
                if (!dataAddressIterator.MoveNext() || (((DataBlock)dataAddressIterator.Current).Address != dataBlock.Address + dataBlock.Data.Length))
                {
                    throw new ArgumentException("WAppFirmware.SetData; data spans non-contiguous write commands.");
                }
            }
            while (true);
        }

        #endregion IFirmware

        /// <summary>
        /// Throws InvalidOperationException with no message when a call arrives out of order.
        /// </summary>
        private void VerifyCurrentStateIs(State expectedState)
        {
            if (_currentState != expectedState)
            {
                throw new InvalidOperationException();
            }
        }
    }
}
