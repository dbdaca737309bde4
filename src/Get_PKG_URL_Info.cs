/*
 * Builds a PKG_Information record for a package URL by reading parts of the remote file with HTTP
 * range requests, then looking up its title online. GetInfo takes the content ID from the URL when
 * the URL names a numbered part file, and otherwise from the start of the package header. When no
 * size is passed, it reads the first 0x400 header bytes for the item count and the version fields,
 * fetches the license byte from the item table, and sends a HEAD request for the length. The title
 * comes from the JSON found through Check_WebStore when that lookup succeeds, and otherwise from
 * ExtraTitleDatabases. Network errors from the range and HEAD requests are not caught and reach
 * the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CID_Info_Provider
{
    class Get_PKG_URL_Info
    {
        #region Constants

        /// <summary>
        /// Two capitals and four digits, a hyphen, four capitals and five digits, an underscore and
        /// two digits, a hyphen and 16 capitals or digits: 36 characters in all, the same as the
        /// 0x24-byte name field read from the header.
        /// </summary>
        private const string CID_REGEX = @"[A-Z]{2}\d{4}\-[A-Z]{4}\d{5}_\d{2}\-[A-Z\d]{16}";
        /// <summary>
        /// Every fixed offset read from the header buffer ends inside this length; the farthest
        /// reaches are 0x302 + 2 and 0x150 + 32.
        /// </summary>
        private const ushort HEADER_SIZE = 0x400;
        private const string USER_AGENT = "I'll grab this... -D";

        #endregion Constants

        #region Public Methods

        /// <summary>
        /// A nonzero size tells GetInfo the caller already knows the length, so the header parsing,
        /// the license read and the HEAD request are all skipped. The version fields then stay null
        /// and license keeps the default set below. A non-empty cid skips only the first header
        /// read.
        /// </summary>
        public PKG_Information GetInfo(string link, string cid = null, ulong size = 0)
        {
            PKG_Information pi = new PKG_Information();

            // Part-numbered names such as "_1.pkg", "_07.pkg" or "_12.pkg" take the ID from the
            // URL text. "_0.pkg" and "_00.pkg" match none of the three patterns.
            if (Regex.IsMatch(link, @"_[1-9]\.pkg") || Regex.IsMatch(link, @"_0[1-9]\.pkg") || Regex.IsMatch(link, @"_[1-9]\d\.pkg"))
            {
                // If the URL contains no ID, Value is empty, and the header read below runs
                // instead.
                cid = Regex.Match(link, CID_REGEX).Value;
            }

            if (string.IsNullOrEmpty(cid))
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(link);
                request.UserAgent = USER_AGENT;
                // The range asks for bytes 0 to 102 inclusive, and only the first 102 are read;
                // that covers the 36-byte name at offset 64, which ends at byte 100.
                request.AddRange(0, 102);

                using (WebResponse webResponse = request.GetResponse())
                using (Stream stream = webResponse.GetResponseStream())
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    byte[] headerMagic = new byte[4];
                    byte[] nameBytes = new byte[0x24];
                    byte[] fullHeader = reader.ReadBytes(102);
                    Array.Copy(fullHeader, 0, headerMagic, 0, headerMagic.Length);

                    // Compares the dash-separated hex of the first four bytes. One magic places
                    // the name at offset 48, the other at offset 64. With any other magic,
                    // nameBytes is not filled but is still decoded below.
                    if (BitConverter.ToString(headerMagic) == "7F-50-4B-47") // It's a .pkg for PS# games/DLC
                    {
                        Array.Copy(fullHeader, 48, nameBytes, 0, nameBytes.Length);
                    }

                    else if (BitConverter.ToString(headerMagic) == "7F-43-4E-54") // It's a .pkg for PSP games
                    {
                        Array.Copy(fullHeader, 64, nameBytes, 0, nameBytes.Length);
                    }

                    cid = Encoding.Default.GetString(nameBytes);
                }
            }

            // License value kept when a size was passed or when no item-table offset was read.
            pi.license = 69;

            // Get the rest of the PKG's info.
            if (size == 0)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(link);
                request.UserAgent = USER_AGENT;
                request.AddRange(0, HEADER_SIZE);
                int itemOffset = 0;

                using (WebResponse webResponse = request.GetResponse())
                using (Stream stream = webResponse.GetResponseStream())
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    byte[] headerMagic = new byte[4];
                    byte[] offsetBytes = new byte[4];
                    byte[] itemsBytes = new byte[4];
                    byte[] fullHeader = reader.ReadBytes(HEADER_SIZE);
                    Array.Copy(fullHeader, 0, headerMagic, 0, headerMagic.Length);

                    // Only this magic is parsed further. For any other magic, itemOffset stays 0
                    // and the version and install fields stay null.
                    if (BitConverter.ToString(headerMagic) == "7F-50-4B-47") // It's a .pkg for PS# games/DLC
                    {
                        Array.Copy(fullHeader, 8, offsetBytes, 0, offsetBytes.Length);
                        Array.Copy(fullHeader, 20, itemsBytes, 0, itemsBytes.Length);

                        // The header integers are big-endian, so on little-endian hosts they are
                        // reversed before BitConverter reads them. For example, bytes 00 00 00 C0
                        // become 0xC0.
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(offsetBytes);
                            Array.Reverse(itemsBytes);
                        }

                        itemOffset = BitConverter.ToInt32(offsetBytes, 0);
                        pi.FilesAndFolders = BitConverter.ToUInt32(itemsBytes, 0);
                        // Parsing fw bytes & Package version bytes
                        byte pkgHeaderVersion = fullHeader[0x13];
                        byte[] firmwareBytes = new byte[2];
                        byte[] packageVersionBytes = new byte[2];
                        byte[] appVersionBytes = new byte[2];
                        byte[] installLocationBytes = new byte[32];
                        // These fields get a non-empty marker so the blocks below decode them. The
                        // default case clears the first three to empty, and installDirectory still
                        // equal to "a" afterwards means no install path was read.
                        pi.ps3SystemVersion = "a";
                        pi.packageVersion = "a";
                        pi.appVersion = "a";
                        pi.installDirectory = "a";

                        // The header-version byte selects the offset layout. ToString("X") gives
                        // uppercase hex, so 0xA0 becomes "A0". Only D0 and F0 also read a 32-byte
                        // install path.
                        switch (pkgHeaderVersion.ToString("X"))
                        {
                            case "A0":
                                Array.Copy(fullHeader, 0x109, firmwareBytes, 0, firmwareBytes.Length);
                                Array.Copy(fullHeader, 0x10c, packageVersionBytes, 0, packageVersionBytes.Length);
                                Array.Copy(fullHeader, 0x10E, appVersionBytes, 0, appVersionBytes.Length);
                                break;

                            case "C0":
                                Array.Copy(fullHeader, 0x129, firmwareBytes, 0, firmwareBytes.Length);
                                Array.Copy(fullHeader, 0x12c, packageVersionBytes, 0, packageVersionBytes.Length);
                                Array.Copy(fullHeader, 0x12E, appVersionBytes, 0, appVersionBytes.Length);
                                break;

                            case "D0":
                                Array.Copy(fullHeader, 0x109, firmwareBytes, 0, firmwareBytes.Length);
                                Array.Copy(fullHeader, 0x10c, packageVersionBytes, 0, packageVersionBytes.Length);
                                Array.Copy(fullHeader, 0x10E, appVersionBytes, 0, appVersionBytes.Length);
                                Array.Copy(fullHeader, 0x130, installLocationBytes, 0, installLocationBytes.Length);
                                // Removes the NUL padding of the fixed 32-byte field.
                                pi.installDirectory = Encoding.UTF8.GetString(installLocationBytes).Replace("\0", "");
                                break;

                            case "E0":
                                Array.Copy(fullHeader, 0x2FD, firmwareBytes, 0, firmwareBytes.Length);
                                Array.Copy(fullHeader, 0x300, packageVersionBytes, 0, packageVersionBytes.Length);
                                Array.Copy(fullHeader, 0x302, appVersionBytes, 0, appVersionBytes.Length);
                                break;

                            case "F0":
                                Array.Copy(fullHeader, 0x129, firmwareBytes, 0, firmwareBytes.Length);
                                Array.Copy(fullHeader, 0x12c, packageVersionBytes, 0, packageVersionBytes.Length);
                                Array.Copy(fullHeader, 0x12E, appVersionBytes, 0, appVersionBytes.Length);
                                Array.Copy(fullHeader, 0x150, installLocationBytes, 0, installLocationBytes.Length);
                                pi.installDirectory = Encoding.UTF8.GetString(installLocationBytes).Replace("\0", "");
                                break;

                            // For an unknown header version the emptied fields make the decoding
                            // blocks below skip them; installDirectory stays "a" and ends up
                            // "Undefined".
                            default:
                                pi.ps3SystemVersion = string.Empty;
                                pi.packageVersion = string.Empty;
                                pi.appVersion = string.Empty;
                                break;
                        }

                        if (!string.IsNullOrEmpty(pi.ps3SystemVersion))
                        {
                            // Each byte becomes two hex digits joined by a dot: bytes 04 55 give
                            // "04.55". Two zero bytes give "00.00", which is reported as
                            // "Undefined".
                            pi.ps3SystemVersion = BitConverter.ToString(firmwareBytes).Replace("-", ".");

                            if (pi.ps3SystemVersion == "00.00")
                            {
                                pi.ps3SystemVersion = "Undefined";
                            }
                        }

                        if (!string.IsNullOrEmpty(pi.packageVersion))
                        {
                            pi.packageVersion = BitConverter.ToString(packageVersionBytes).Replace("-", ".");

                            if (pi.packageVersion == "00.00")
                            {
                                pi.packageVersion = "Undefined";
                            }
                        }

                        if (!string.IsNullOrEmpty(pi.appVersion))
                        {
                            pi.appVersion = BitConverter.ToString(appVersionBytes).Replace("-", ".");

                            if (pi.appVersion == "00.00")
                            {
                                pi.appVersion = "Undefined";
                            }
                        }

                        if (pi.installDirectory == "a")
                        {
                            pi.installDirectory = "Undefined";
                        }
                    }
                }

                // itemOffset is the big-endian value read at header offset 8, and the license byte
                // lies 0xB bytes into that table. For example, offset 0xC0 requests bytes 0xCB to
                // 0xCC inclusive, and ReadByte takes the first of them.
                if (itemOffset != 0) // Read the license byte from the items table.
                {
                    HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create(link);
                    request2.UserAgent = USER_AGENT;
                    request2.AddRange(itemOffset + 0xB, itemOffset + 0xC);

                    using (WebResponse webResponse = request2.GetResponse())
                    using (Stream stream = webResponse.GetResponseStream())
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        pi.license = reader.ReadByte();
                    }
                }
            }

            // Get PKG's file size.
            if (size == 0)
            {
                // Sent only when the length is still unknown; it fetches headers only, not the
                // file body.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(link);
                request.Method = "HEAD";
                request.UserAgent = USER_AGENT;

                using (WebResponse webResponse = request.GetResponse())
                {
                    // ContentLength is -1 when the server sends no length; the size then stays 0,
                    // unknown, rather than the huge value the cast to ulong would make of it.
                    if (webResponse.ContentLength >= 0)
                        size = (ulong)webResponse.ContentLength;
                }
            }

            pi.link = link;
            pi.cid = cid;
            pi.size = size;

            // Get the PKG's title from the store, or from the update servers as a fallback.
            string title = null;
            Check_WebStore cw = new Check_WebStore();
            // Index 1 holds the JSON link, or the error message when the lookup failed.
            string jsonLink = cw.GetStoreLink(cid)[1];

            // Failures are recognized only by the exact texts Check_WebStore writes, so this
            // wording must match theirs.
            if (!jsonLink.Contains(string.Format("{0} not found (HTTP error 404)", cid))
                && !jsonLink.Contains(string.Format("{0} is invalid or belongs to an unknown region (Unknown Region)", cid)))
            {
                // Each GetStoreInfo call downloads and parses the JSON again. "title_name" is used
                // when present, otherwise "parent_name"; if "parent_name" is also missing,
                // ToString on the null result throws.
                if (cw.GetStoreInfo(jsonLink)["title_name"] != null)
                {
                    title = cw.GetStoreInfo(jsonLink)["title_name"].ToString();
                }
                else
                {
                    title = cw.GetStoreInfo(jsonLink)["parent_name"].ToString();
                }
            }

            // A failed lookup leaves title null, and an empty store title also falls back here.
            if (string.IsNullOrEmpty(title))
            {
                title = ExtraTitleDatabases(cid);
            }

            pi.title = title;

            return pi;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// For a well-formed cid "AB1234-CDEF56789_00-0123456789ABCDEF", the title ID is
        /// "CDEF56789" and the last-resort result is "0123456789ABCDEF". A cid shorter than 16
        /// characters makes Substring throw at the first line, outside the try.
        /// </summary>
        private string ExtraTitleDatabases(string cid)
        {
            string titleID = cid.Substring(7, 9);

            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", USER_AGENT);
                try
                {
                    using (Stream softwareIndex = wc.OpenRead(string.Format("https://a0.ww.np.dl.playstation.net/tpl/np/{0}/{0}-ver.xml", titleID)))
                    using (StreamReader reader = new StreamReader(softwareIndex))
                    {
                        string data = reader.ReadToEnd();
                        // If "<TITLE>" is missing, start is -1 and IndexOf throws
                        // ArgumentOutOfRangeException. If "</TITLE>" is missing, Substring gets a
                        // negative length and throws the same. Both are caught below. The 7 is the
                        // length of "<TITLE>".
                        int start = data.IndexOf("<TITLE>");
                        int end = data.IndexOf("</TITLE>", start);
                        return data.Substring(start + 7, end - start - 7);
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                }
                catch (WebException)
                {
                }
            }
            // Reached after a web error or a missing tag; it returns everything from index 20 on,
            // the final 16-character segment of a well-formed cid.
            return cid.Substring(20);
        }

        #endregion Private Methods

        #region Public Structs

        /// <summary>
        /// Value type filled by GetInfo; string fields that GetInfo never sets stay null.
        /// </summary>
        public struct PKG_Information
        {
            public string appVersion;
            public string cid;
            public uint FilesAndFolders;
            public string installDirectory;
            public byte license;
            public string link;
            public string packageVersion;
            public string ps3SystemVersion;
            public ulong size;
            public string title;
        }

        #endregion Public Structs
    }
}
