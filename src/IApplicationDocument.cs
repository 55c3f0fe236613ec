/*
 * Reads a zero-terminated ASCII string from a firmware image by address.
 */
using System;

namespace Obtanix.Firmware
{
    public interface IApplicationDocument
    {
        String GetNullTerminatedAscii(uint address, uint maxLength);
    }
}
