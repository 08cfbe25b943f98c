/*
 * Collects stateless helpers: DNS lookup of a host's addresses, Application event log writing with
 * event IDs taken from bracketed message tags, conversions between DateTime and Unix seconds or
 * WMI DMTF text, host-name and IP validation, PHP-style serialization of a Hashtable,
 * IPv4-to-integer and IPv6 expansion, hex encoding of UTF-8 text, and deep copying by binary
 * serialization. ValidServerName combines the two validators, INET6_Expand relies on
 * IPAddressIsV6, and CopyHash clones each value through Clone.
 */
using System;
using QuariLor.Properties;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Management;
using MySql.Data.MySqlClient;
using System.Data;
using System.Data.SqlServerCe;
using Microsoft.Win32;
using System.Security;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Text;

namespace QuariLor
{
    public static class MimeDex
    {
        /// <summary>
        /// Resolves HostName through DNS and returns each address's text form in the order the
        /// resolver lists them, so IPv4 and IPv6 entries can both appear. Lookup failures from
        /// Dns.GetHostEntry are not caught and reach the caller.
        /// </summary>
        public static System.Collections.Generic.List<string> GetIPAddresses(string HostName)
        {
            System.Collections.Generic.List<string> IPlist = new System.Collections.Generic.List<string>();
            System.Net.IPHostEntry HostEntry = System.Net.Dns.GetHostEntry(HostName);
            if ((HostEntry.AddressList.Length > 0))
            {
                System.Net.IPAddress[] addresses = HostEntry.AddressList;
                for (int i = 0; i <= addresses.Length - 1; i++)
                {
                    IPlist.Add(addresses[i].ToString());
                }
            }
            return IPlist;
        }

        /// <summary>
        /// Writes Message to the Windows Application log at a level chosen by EventType, with an
        /// event ID and category read from a bracketed numeric tag when one is present. Debug and
        /// unrecognised severities write nothing.
        /// </summary>
        public static void LogToAppLog(string Message, LoggingSeverity EventType)
        {
            short eventID = 0;
            short category = 0;
            string eventSourceName = global::QuariLor.Properties.Resources.EventSourceName;
            string tagText;

            //create an event source name if it doesn't yet exist
            if (EventLog.SourceExists(eventSourceName) == false)
            {
                // The source is registered under the Application log on first use; registering a
                // new event source normally needs administrative rights.
                EventLog.CreateEventSource(eventSourceName, "Application");
            }

            //this takes logger types like "[2014]", turns the 4 chars after the bracket into an eventID and the first of them into a category
            if (Message.IndexOf("[") > -1 && Message.IndexOf("]") > -1)
            {
                // Takes up to four characters after the first "["; a message such as "[12]" that
                // ends sooner gives "12]", which falls back to ID 0 below.
                tagText = Message.Substring(Message.IndexOf("[") + 1, Math.Min(4, Message.Length - Message.IndexOf("[") - 1));
                // Worked example: "[2014] x" gives tagText "2014", eventID 2014 and category 2,
                // while "[0003] - ..." gives eventID 3 and category 0. A non-numeric tag throws in
                // the first conversion, so category stays 0 and eventID is reset to 0.
                try
                {
                    eventID = Convert.ToInt16(tagText);
                    category = Convert.ToInt16(tagText.Substring(0, 1));
                }
                catch
                {
                    eventID = 0;
                }
            }

            switch (EventType)
            {
                case LoggingSeverity.warning:
                    EventLog.WriteEntry("User Agent", Message, EventLogEntryType.Warning, eventID, category);
                    break;
                case LoggingSeverity.information:
                    EventLog.WriteEntry("User Agent", Message, EventLogEntryType.Information, eventID, category);
                    break;
                case LoggingSeverity.error:
                    EventLog.WriteEntry("User Agent", Message, EventLogEntryType.Error, eventID, category);
                    break;
                case LoggingSeverity.debug:
                default:
                    break;
            }
            return;

        }

        /// <summary>
        /// Adds SourceTime seconds to the Unix epoch and returns a value of Kind Utc. For example,
        /// 86400 gives one day after the epoch, and negative values give earlier times.
        /// </summary>
        public static DateTime UnixTimeToDateTime(long SourceTime)
        {
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            DateTime UnixTimeStampInDateTime = unixEpoch.AddSeconds(SourceTime);
            return UnixTimeStampInDateTime;
        }

        public static long DateTimeToUnixTime(DateTime SourceTime)
        {
            // Converting first means a Local or Unspecified value is treated as local time and
            // shifted to UTC, so the same wall-clock value gives different results in different
            // time zones.
            SourceTime = TimeZoneInfo.ConvertTimeToUtc(SourceTime);
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            // The cast to long truncates fractions.
            long secondsSinceEpoch = (long)(SourceTime - unixEpoch).TotalSeconds;
            return secondsSinceEpoch;
        }

        /// <summary>
        /// Produces the DMTF text form WMI uses for dates, the reverse of WMITimeToDateTime.
        /// </summary>
        public static string DateTimeToWMITime(DateTime SourceTime)
        {
            return System.Management.ManagementDateTimeConverter.ToDmtfDateTime(SourceTime);
        }

        public static DateTime WMITimeToDateTime(string SourceTime)
        {
            try
            {
                return System.Management.ManagementDateTimeConverter.ToDateTime(SourceTime);
            }
            catch (Exception)
            {
            }
            // Any parse failure falls through to a DateTime of 1000 ticks, a fixed value just
            // after DateTime.MinValue, instead of throwing.
            return new DateTime(1000);
        }

        public static bool ValidHostName(string HostName)
        {
            bool ret;
            ret = false;
            // Accepts text made only of letters, digits, underscore, dot, slash and hyphen.
            // Because the pattern uses *, the empty string also matches.
            System.Text.RegularExpressions.Regex rNameTest = new System.Text.RegularExpressions.Regex(@"^[0-9A-Za-z_/./-]*$");
            if (rNameTest.IsMatch(HostName))
            {
                ret = true;
            }
            else
            {
                ret = false;
            }
            rNameTest = null;
            return ret;
        }

        public static bool ValidIPAddress(string TestAddress)
        {
            bool ret;
            ret = true;
            try
            {
                System.Net.IPAddress NetIPObj = System.Net.IPAddress.Parse(TestAddress);
                ret = true;
            }
            catch
            {
                ret = false;
            }
            if (TestAddress.IndexOf('.') < 0 && TestAddress.IndexOf(':') < 0)
            {
                return false;
            }
            return ret;
        }

        //a valid server name is a valid IP address or a valid Host Name.
        public static bool ValidServerName(string Name)
        {
            if (ValidIPAddress(Name) || ValidHostName(Name))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds PHP serialize() array text from the Hashtable. Each key is written as a string,
        /// and each value as an integer for Int16, Int32 or Int64 or otherwise as the string of its
        /// text. For example, one entry "id" = 5 gives a:1:{s:2:"id";i:5;}. Entry order follows
        /// Hashtable enumeration, which is unspecified.
        /// </summary>
        public static string PHPSerialize(System.Collections.Hashtable InObj)
        {
            string OutStr = "";
            int entryCount = 0;
            string CheckDataType = "";
            string StrType;

            foreach (System.Collections.DictionaryEntry de in InObj)
            {
                StrType = de.Value.GetType().ToString();
                // Values other than integers are written as strings of their text.
                CheckDataType = "s";
                if (StrType == "System.String")
                {
                    CheckDataType = "s";
                }
                if (StrType == "System.Int16")
                {
                    CheckDataType = "i";
                }
                if (StrType == "System.Int32")
                {
                    CheckDataType = "i";
                }
                if (StrType == "System.Int64")
                {
                    CheckDataType = "i";
                }
                // The length is the UTF-8 byte count, as PHP reads it from the DC.
                OutStr = OutStr + "s:" + Encoding.UTF8.GetByteCount(de.Key.ToString()) + ":\"" + de.Key.ToString() + "\";";
                if (CheckDataType == "s")
                {
                    OutStr += "s:" + Encoding.UTF8.GetByteCount(de.Value.ToString()) + ":\"" + de.Value.ToString() + "\";";
                }
                if (CheckDataType == "i")
                {
                    OutStr += "i:" + de.Value.ToString() + ";";
                }
                entryCount += 1;
                StrType = null;
                CheckDataType = null;
            }
            // With no entries the array wrapper is skipped, so an empty string is returned rather
            // than a:0:{}.
            if (entryCount > 0)
            {
                OutStr = "a:" + entryCount.ToString() + ":{" + OutStr + "}";
            }
            return OutStr;
        }

        // change an ip address into an unsigned int (32 bit integer)
        public static UInt32 INET_ATON(string Param)
        {
            // Empty text and "-" map to 0, as do unparseable text and IPv6 addresses, so 0 also
            // stands for "no IPv4 address".
            if (Param == "" || Param == "-")
            {
                return 0;
            }
            try
            {
                System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(Param);
                byte[] addressBytes = ipAddress.GetAddressBytes();
                Array.Reverse(addressBytes);
                if (addressBytes.Length != 4)
                {
                    return 0;
                }
                ipAddress = null;
                return System.BitConverter.ToUInt32(addressBytes, 0);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Expand an IPv6 address (shortform) returned from .Net into Longform
        /// </summary>
        public static string INET6_Expand(string Param)
        {
            return INET6_Expand(Param, false);
        }
        /// <summary>
        /// Expand an IPv6 address (shortform) returned from .Net into Longform
        /// </summary>
        /// <param name="KeepColons">Use this parameter to keep Colon (:) characters in the results</param>
        public static string INET6_Expand(string Param, bool KeepColons)
        {
            // Returns the 32 hex digits of an IPv6 address, or colon-separated four-digit groups
            // when KeepColons is set. Empty or colon-less input gives an empty string.
            if (Param == "")
            {
                return "";
            }

            //return blank if it's not IPv6
            if (!IPAddressIsV6(Param))
            {
                return "";
            }

            //strip off the trailing interface id, if it's there (IPv6, we use this for link-local addreses)
            if (Param.Contains('%'))
            {
                Param = Param.Substring(0, Param.IndexOf('%'));
            }

            //make sure address is Upper Case
            Param = Param.ToUpper();

            string ret = "";
            string separator = "";
            const string default_token = ":::::::";

            int colonCount = 0;
            for (int i = 0; i < Param.Length; i++)
            {
                if (Param[i] == ':')
                {
                    colonCount += 1;
                }
            }
            // The "::" shorthand is replaced by enough colons to make seven in total, which means
            // eight groups. For example, "FE80::1" has 2 colons, so 9 - 2 = 7 colons replace the
            // pair, giving FE80:::::::1. An address without "::" that already has seven colons
            // takes a two-colon token, and its replacement changes nothing.
            string default_token_trimmed = default_token.Substring(0, 9 - colonCount); // 8 + 1
            Param = Param.Replace("::", default_token_trimmed);

            // Empty groups pad to 0000 and the others are left-padded to four digits. So "FE80::1"
            // becomes FE800000000000000000000000000001, or FE80:0000:0000:0000:0000:0000:0000:0001
            // with KeepColons.
            string[] param_token = Param.Split(':');
            for (int i = 0; i < param_token.Count(); i++)
            {
                string tk = "0000" + param_token[i];
                ret = ret + separator + tk.Substring(tk.Length - 4);
                // separator stays empty for the first group, so no leading colon is written.
                if (KeepColons)
                {
                    separator = ":";
                }
            }
            param_token = null;
            return ret;
        }

        /// <summary>
        /// is there any unicode character that can't be represented in ANSI?
        /// </summary>
        public static bool ContainsUnicodeCharacter(string Input)
        {
            // Compares each UTF-16 code unit against 255, the top of the single-byte range: "é"
            // (233) gives false and "€" (8364) gives true.
            const int MaxAnsiCode = 255;
            return Input.ToCharArray().Any(c => c > MaxAnsiCode);
        }

        /// <summary>
        /// encode a string's UTF-8 bytes as hexadecimal text - used to pass Unicode strings to Zenderia CLI
        /// </summary>
        public static string EncodeTo64UTF8(string Input)
        {
            // The string's UTF-16 bytes are re-encoded as UTF-8, and each byte becomes two
            // uppercase hex digits; for example, "Aé" gives 41C3A9.
            Encoding utf16 = Encoding.Unicode;
            Encoding utf8 = Encoding.UTF8;
            byte[] utf16Bytes = utf16.GetBytes(Input);
            byte[] utf8_bytes = Encoding.Convert(utf16, utf8, utf16Bytes);

            StringBuilder r = new StringBuilder();
            foreach (byte b in utf8_bytes)
            {
                // Format "X2" pads to two digits, so bytes below 0x10 keep the output splittable.
                r.Append(b.ToString("X2"));
            }
            utf16 = null;
            utf8 = null;
            utf16Bytes = null;
            utf8_bytes = null;
            return r.ToString();
        }

        /// <summary>
        /// Is the IP Address in V6 format?
        /// </summary>
        public static bool IPAddressIsV6(string Address)
        {
            // Only the presence of a colon is tested, so "::1" and any other text containing a
            // colon count as IPv6 without being parsed.
            if (!Address.Contains(":"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies each character into a new SecureString, which is returned still writable rather
        /// than made read-only.
        /// </summary>
        public static SecureString toSecureString(string Source)
        {
            char[] chars = Source.ToCharArray();
            SecureString sstr = new SecureString();
            foreach (char c in chars)
            {
                sstr.AppendChar(c);
            }
            chars = null;
            return sstr;
        }

        /// <summary>
        /// Builds a new Hashtable whose values are deep copies made by Clone, while keys are reused
        /// as they are. The lock on SourceHash keeps other code that locks the same object from
        /// changing it mid-copy. Keys are cast to string, so a key of another type throws
        /// InvalidCastException.
        /// </summary>
        public static Hashtable CopyHash(Hashtable SourceHash)
        {
            Hashtable Replica = new Hashtable();
            lock (SourceHash)
            {
                foreach (string key in SourceHash.Keys)
                    Replica[key] = Clone(SourceHash[key]);

                return Replica;
            }
        }

        /// <summary>
        /// Deep-copies source with BinaryFormatter: it serializes into a memory stream, rewinds it
        /// and deserializes a new object graph. The serializability check uses the static type T
        /// and runs before the null check, so a non-serializable T is rejected even when source is
        /// null.
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            // Don't serialize a null object, simply return the default for that object
            if (Object.ReferenceEquals(source, null))
            {
                return default(T);
            }

            IFormatter formatter = new BinaryFormatter();
            Stream stream = new MemoryStream();
            using (stream)
            {
                formatter.Serialize(stream, source);
                stream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
