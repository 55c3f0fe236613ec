/*
 * Loads and saves a WAPP firmware package: a FormattedStream header giving type and version,
 * followed by a binary-serialized WAppFirmware. Read and Open accept the wireless application type
 * at versions 2 or 3, and WAppFirmwareBinder limits which types deserialization may create.
 * IsValidWAppDocument checks only the header, and Save always writes the current version. String
 * lookups are passed on to the loaded firmware.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;

using Obtanix.Utility;

namespace Obtanix.Firmware
{
    public class WAppDocument : IApplicationDocument
    {
        /// <summary>
        /// The version Save writes into the header; Read accepts any version listed in
        /// SupportedVersions.
        /// </summary>
        public const int CurrentFileFormatVersion = 3;
        static readonly int[] SupportedVersions = new[] { 2, 3 };

        private readonly String _filePath;
        private WAppFirmware _wAppFirmware = null;
        /// <summary>
        /// Updated by Read to the version found in the file; Save ignores it and writes
        /// CurrentFileFormatVersion.
        /// </summary>
        private int _version = CurrentFileFormatVersion;

        public static bool IsSupportedVersion(int formatVersion)
        {
            return Array.IndexOf(SupportedVersions, formatVersion) > -1;
        }

        public WAppDocument(String filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Wraps firmware that is already built, for example so it can be saved; Read then returns
        /// at once.
        /// </summary>
        public WAppDocument(String filePath, WAppFirmware wAppFirmware) : this(filePath)
        {
            _wAppFirmware = wAppFirmware;
        }

        public WAppFirmware Firmware
        {
            get
            {
                return _wAppFirmware;
            }
        }

        /// <summary>
        /// When firmware is not yet present, fileStream is read and closed whether the read
        /// succeeds or fails. When firmware is already present, the stream is left open and unread.
        /// </summary>
        public void Read(Stream fileStream)
        {
            // If the loader already has the file's information, don't do anything.
            if (_wAppFirmware != null)
            {
                return;
            }
            FormattedStream formattedStream = null;
            try
            {
                formattedStream = new FormattedStream(fileStream);
                try
                {
                    if(formattedStream.FormatType != FormattedStream.FormatTypes.WirelessApplication)
                    {
                        throw new FormatException("Unsupported file type.");
                    }
                    _version = formattedStream.Version;
                    if(!IsSupportedVersion(_version))
                    {
                        throw new FormatException("Unsupported file version: " + _version + ".");
                    }
                    // Only types that WAppFirmwareBinder resolves can be created; any other type
                    // name makes Deserialize throw, and the catch below logs and rethrows it.
                    IFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new WAppFirmwareBinder();
                    _wAppFirmware = (WAppFirmware)formatter.Deserialize(formattedStream);
                    return;
                }
                catch(Exception e)
                {
                    // The formatted stream is closed and the error is logged under the
                    // ApplicationFile category, then rethrown unchanged; the outer finally still
                    // closes fileStream.
                    formattedStream.Close();
                    Trace.WriteLine(String.Format("Error reading application file {0}: {1}", _filePath, e.Message), "ApplicationFile");
                    throw;
                }
            }
            finally
            {
                fileStream.Close();
            }
        }

        /// <summary>
        /// Opens the file for reading with no sharing. Any failure in Read reaches the caller, and
        /// no document is returned.
        /// </summary>
        public static WAppDocument Open(String filePath)
        {
            var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
            var wAppDocument = new WAppDocument(filePath);
            try
            {
                wAppDocument.Read(fileStream);
            }
            catch
            {
                fileStream.Close();
                throw;
            }
            return wAppDocument;
        }

        /// <summary>
        /// Only the header type and version are checked, so a file with a valid header and a
        /// damaged body still returns true. Errors while reading the header give false, but opening
        /// the file is outside the try, so a missing or locked file throws.
        /// </summary>
        public static bool IsValidWAppDocument(String filePath)
        {
            var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
            try
            {
                try
                {
                    var formattedStream = new FormattedStream(fileStream);
                    if(formattedStream.FormatType != FormattedStream.FormatTypes.WirelessApplication)
                    {
                        return false;
                    }
                    if(!IsSupportedVersion(formattedStream.Version))
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                fileStream.Close();
            }
            return true;
        }

        /// <summary>
        /// Writes a header with CurrentFileFormatVersion and then the serialized firmware, and
        /// rethrows any failure. On failure it closes the formatted stream, or fileStream when the
        /// header could not even be created.
        /// </summary>
        public void Save(Stream fileStream)
        {
            FormattedStream formattedStream = null;
            try
            {
                formattedStream = new FormattedStream(fileStream, FormattedStream.FormatTypes.WirelessApplication, CurrentFileFormatVersion);
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(formattedStream, _wAppFirmware);
            }
            catch(Exception)
            {
                if(formattedStream != null)
                {
                    try
                    {
                        formattedStream.Close();
                        formattedStream = null;
                    }
                    catch(Exception)
                    {
                        // Do nothing as we are aleady handling an exception.
                    }
                }
                else if(fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                    }
                    catch (Exception)
                    {
                        // Do nothing as we are aleady handling an exception.
                    }
                }
                throw;
            }
            finally
            {
                // On success this is where the formatted stream is closed; on failure the catch
                // normally has already closed it and cleared the reference.
                if(formattedStream != null)
                {
                    try
                    {
                        formattedStream.Close();
                    }
                    catch (Exception)
                    {
                        // Do nothing as we are aleady handling an exception.
                    }
                }
            }
        }

        #region IApplicationDocument Members

        public string GetNullTerminatedAscii(uint address, uint maximumLength)
        {
            // Requires Firmware to be set, either by Read or by the constructor that takes a
            // WAppFirmware.
            return _wAppFirmware.GetNullTerminatedAscii(address, maximumLength);
        }

        #endregion

        /// <summary>
        /// Matches by full type name alone and ignores the assembly name. Any name outside
        /// PermittedTypes throws SerializationException.
        /// </summary>
        private sealed class WAppFirmwareBinder : SerializationBinder
        {
            /// <summary>
            /// The types that make up a serialized WAppFirmware: its string and string array, the
            /// data block array and the single block, and each block's UInt32 address and byte
            /// array.
            /// </summary>
            private static readonly Type[] PermittedTypes = new[]
            {
                typeof(WAppFirmware),
                typeof(WAppFirmware.DataBlock),
                typeof(WAppFirmware.DataBlock[]),
                typeof(String),
                typeof(String[]),
                typeof(Byte[]),
                typeof(UInt32)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (var type in PermittedTypes)
                {
                    if (String.Equals(type.FullName, typeName, StringComparison.Ordinal))
                    {
                        return type;
                    }
                }
                throw new SerializationException("Unexpected type in application file: " + typeName + ".");
            }
        }
    }
}
