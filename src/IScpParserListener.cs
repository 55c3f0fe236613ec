/*
 * ScpParser calls these once per decoded command, in stream order; documents, firmware and the
 * validator implement them.
 */
namespace Obtanix.Firmware
{
    public interface IScpParserListener
    {        
        void SidIdentifierParsed(string sidIdentifier);
        void ProductIdParsed(string productId);
        void BeginCommandParsed(uint beginAddress, uint endAddress);
        void WriteCommandParsed(uint address, byte[] data);
        void EndCommandParsed();        
    }
}
