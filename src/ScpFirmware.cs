/*
 * Sends an SCP file to an IFirmwareLoader one command at a time, with parsing paced by the
 * loader's callbacks. The constructor validates the whole file, then rewinds and parses the
 * header. A SIDIDENTIFIER callback itself parses the next command, so the PRODUCT that must follow
 * is read as well. Load parses BEGIN, which asks the loader to prepare. Each PrepareFinished or
 * WriteFinished then parses exactly one more command, so every WRITE reaches the loader as a
 * separate step until END calls FinishLoad.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Obtanix.Firmware
{
    public class ScpFirmware : IFirmware, IScpParserListener
    {
        private Stream _scpStream;
        private ScpParser _scpParser;
        private int _byteCount;
        private String _sidId;
        private String _platformId;
        private IFirmwareLoader _firmwareLoader;

        public ScpFirmware(String firmwareFileName)
        {
            // A stream wrapped in the wireless application format is unwrapped; any other stream
            // is used as-is from its start.
            _scpStream = ScpParser.ConvertStream(new FileStream(firmwareFileName, FileMode.Open, FileAccess.Read));
            _scpParser = new ScpParser(_scpStream, this);

            // The validator runs its own parser over the same stream. _scpParser has not read
            // anything yet, so after the rewind below it begins at the first command.
            var validator = new ScpValidator(_scpStream);

            if (!validator.IsValid())
            {
                CloseScpStream();
                throw new System.FormatException("Invalid file format");
            }

            TotalApplicationBytes = validator.TotalBytes;
            _scpStream.Position = 0;
            _scpParser.ParseNextCommand();
        }

        #region IFirmware Members

        public void Dispose()
        {
            _firmwareLoader = null;
            CloseScpStream();            
        }

        private void CloseScpStream()
        {
            if (_scpStream != null)
            {
                _scpStream.Close();
                _scpStream = null;
            }
            if (_scpParser != null)
            {
                _scpParser.Dispose();
                _scpParser = null;
            }
        }

        public bool RequiresSoftBootLoading
        {
            get { return false; }
        }

        public int TotalApplicationBytes { get; private set; }

        public int TotalSoftBootBytes
        {
            get { return 0; }
        }

        public String SidId
        {
            get { return _sidId; }
        }

        public bool IsCompatible(String platformId)
        {
            // A valid file must contain PRODUCT before its first BEGIN, so _platformId is set by
            // the end of construction. The comparison is ordinal and case-sensitive.
            return _platformId.Equals(platformId);
        }

        public void Load(IFirmwareLoader firmwareLoader)
        {
            _firmwareLoader = firmwareLoader;
            _scpParser.ParseNextCommand();
        }

        #endregion

        #region IScpParserListener Members

        public void SidIdentifierParsed(String sidIdentifier)
        {
            _sidId = sidIdentifier;
            _scpParser.ParseNextCommand();
        }

        public void ProductIdParsed(String productId)
        {
            _platformId = productId;
        }

        public void BeginCommandParsed(uint beginAddress, uint endAddress)
        {
            // A further BEGIN after some writes calls PrepareForLoading again for the new range.
            _firmwareLoader.PrepareForLoading(beginAddress, endAddress);
        }

        public void PrepareFinished()
        {
            SendNextWriteCommand();
        }

        private void SendNextWriteCommand()
        {
            // ParseNextCommand returns false for an unknown token, a malformed command, or end of
            // stream before END; the loader is told the load failed and no further command is
            // parsed.
            if (!_scpParser.ParseNextCommand())
            {
                Trace.WriteLine(" Application load failed: Error parsing the script file.");
                _firmwareLoader.SignalFailed("Error parsing the firmware file. The device application was partially loaded and may need to be reloaded.");
            }
        }

        public void WriteCommandParsed(uint address, byte[] data)
        {
            // The byte count passed on is the cumulative total of all writes so far, not this
            // command's length.
            _byteCount += data.Length;
            _firmwareLoader.Write(address, data, _byteCount);
        }

        public void WriteFinished()
        {
            SendNextWriteCommand();
        }

        public void EndCommandParsed()
        {
            _firmwareLoader.FinishLoad();
        }

        public void SoftbootStarted()
        {
            // This firmware reports no soft boot (RequiresSoftBootLoading is false), and both
            // soft-boot-related methods throw.
            throw new NotSupportedException();
        }

        public bool AllBlocksLoaded()
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
