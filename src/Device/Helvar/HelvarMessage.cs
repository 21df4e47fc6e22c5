/*
 * Builds and reads the text of a Helvar router's messages. parse splits one received line into its
 * kind marker, its comma-separated "name:value" fields, an optional "@" address and an optional
 * answer after '='. The static helpers go the other way: they compose query and level-setting
 * field strings and read answer payloads such as load levels, device lists and router addresses.
 * Device-type numbers are read as packed bytes, with the protocol in the low byte and a sub-type
 * in the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SOLNOTEC.Device.Helvar
{
    public class HelvarMessage
    {
        /// <summary>
        /// The first character of a message gives its kind. ToString closes a message with cEnd, or
        /// with cPartial when isPartial is set.
        /// </summary>
        public const char cCommand = '>';
        public const char cInternal = '<';
        public const char cReply = '?';
        public const char cError = '!';
        public const char cEnd = '#';
        public const char cPartial = '$';

        /// <summary>
        /// Command numbers carried in the "C" field. query and setLevel write them, and parse reads
        /// them back into Command.
        /// </summary>
        public const int cRecallGroup = 11;
        public const int cRecallDevice = 12;
        public const int cLevelGroup = 13;
        public const int cLevelDevice = 14;
        public const int cProportionGroup = 15;
        public const int cProportionDevice = 16;
        public const int cModifyGroup = 17;
        public const int cModifyDevice = 18;
        public const int cDevices = 100;
        public const int cDescription = 106;
        public const int cRouters = 108;
        public const int cLoadLevel = 152;
        public const int cGroupDevices = 164;
        public const int cGroups = 165;
        /// <summary>
        /// The largest value fadeUnits returns. At 10 ms a unit, this is 655,350 ms.
        /// </summary>
        public const int fadeMax = 65535;

        /// <summary>
        /// Protocol codes compared against the low byte of a device type by protocol() and
        /// protocolName().
        /// </summary>
        public const int protocolDali = 0x01;
        public const int protocolDigidim = 0x02;
        public const int protocolImagine = 0x04;
        public const int protocolDmx = 0x08;

        public char Kind { get; private set; }
        public string Key { get; private set; } = string.Empty;
        /// <summary>
        /// The text after the first '=' in the message, or null when there is none. isCommand
        /// depends on that null.
        /// </summary>
        public string Answer { get; private set; }
        public bool isPartial { get; private set; }
        /// <summary>
        /// Set by the caller of parse. When it is set, a line without a kind marker is kept as a
        /// continuation answer instead of being dropped.
        /// </summary>
        public bool isMore { get; private set; }
        public int Command { get; private set; }
        public string Address { get; private set; } = string.Empty;
        /// <summary>
        /// Field names are stored upper-cased, so lookups, including those in number, must use
        /// upper-case ids.
        /// </summary>
        public Dictionary<string, string> Values { get; private set; } = new Dictionary<string, string>();

        public bool isReply
        {
            get { return Kind == cReply || Kind == cError; }
        }
        public bool isError
        {
            get { return Kind == cError; }
        }
        public bool isCommand
        {
            // A '>' or '<' message counts as a command only while it carries no answer. A line
            // that echoes a command with "=..." is treated as a reply to it.
            get { return (Kind == cCommand || Kind == cInternal) && Answer == null; }
        }

        public override string ToString()
        {
            // For example, Kind '?', Key "V:1,C:165" and Answer "1,2" with isPartial false give
            // "?V:1,C:165=1,2#".
            return string.Format("{0}{1}{2}{3}", Kind, Key, Answer == null ? string.Empty : "=" + Answer, isPartial ? cPartial : cEnd);
        }

        /// <summary>
        /// Returns null for null, empty or blank text. It also returns null for an unmarked line
        /// when more is false.
        /// </summary>
        public static HelvarMessage parse(string text, bool partial, bool more = false)
        {
            string		trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
                return null;

            HelvarMessage	message = new HelvarMessage() { isPartial = partial, isMore = more };

            char	kind = trimmed[0];
            if (kind != cCommand && kind != cInternal && kind != cReply && kind != cError)
            {
                // A line that continues an earlier partial answer has no marker of its own. The
                // whole trimmed text becomes the answer of a reply.
                if (!more)
                    return null;
                message.Kind = cReply;
                message.Answer = trimmed;
                return message;
            }

            message.Kind = kind;
            // Drops the marker, so Key and Answer hold only the body.
            trimmed = trimmed.Substring(1);

            // Only the first '=' splits the text, so an answer may itself contain '=' characters.
            int		equals = trimmed.IndexOf('=');
            message.Key = equals < 0 ? trimmed : trimmed.Substring(0, equals);
            message.Answer = equals < 0 ? null : trimmed.Substring(equals + 1);

            foreach (string field in message.Key.Split(','))
            {
                string	item = field.Trim();
                if (item.StartsWith("@"))
                    message.Address = item.Substring(1).TrimStart(':');
                else
                {
                    int		colon = item.IndexOf(':');
                    // Requires at least one character before the colon, so a field like ":5" is
                    // ignored. A repeated name keeps its last value.
                    if (colon > 0)
                        message.Values[item.Substring(0, colon).Trim().ToUpperInvariant()] = item.Substring(colon + 1).Trim();
                }
            }

            int		command;
            if (message.Values.ContainsKey("C") && int.TryParse(message.Values["C"], out command))
                message.Command = command;
            return message;
        }

        /// <summary>
        /// Read a numeric field of the answer, reply or command.
        /// </summary>
        public int number(string id, int otherwise = 0)
        {
            // Returns otherwise when the field is missing or its value is not a number.
            string	text;
            if (!Values.TryGetValue(id, out text))
                return otherwise;
            double		value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return otherwise;
            // Math.Round rounds halves to even: "49.6" gives 50 and "2.5" gives 2.
            return (int)Math.Round(value);
        }

        // Outward

        public static string query(int command, string parameters = "")
        {
            // query(cGroups) gives "V:1,C:165". query(cGroupDevices, "G:3") gives "V:1,C:164,G:3".
            return string.Format("V:1,C:{0}{1}", command, string.IsNullOrEmpty(parameters) ? string.Empty : "," + parameters);
        }

        public static string setLevel(string address, int percent, long fadeMs)
        {
            return string.Format("V:1,C:{0},L:{1},F:{2},@{3}", cLevelDevice, Math.Max(0, Math.Min(100, percent)), fadeUnits(fadeMs), address);
        }

        /// <summary>
        /// Load level is a percentage held as a decimal fraction; 0.0 is off,
        /// 100.0 is full, and it may sit anywhere between.
        /// </summary>
        public static bool percent(string answer, out int value)
        {
            value = 0;
            double	fraction;
            if (!double.TryParse((answer ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out fraction))
                return false;
            // The value is clamped before rounding: "42.7" gives 43, "-3" gives 0 and "250" gives
            // 100. The method returns false, with value 0, when the text is not a number.
            value = (int)Math.Round(Math.Max(0.0, Math.Min(100.0, fraction)));
            return true;
        }

        /// <summary>
        /// The fade time, in units of 10 ms, rounded to the nearest.
        /// </summary>
        public static int fadeUnits(long fadeMs)
        {
            if (fadeMs <= 0)
                return 0;
            // Adding 5 before dividing rounds to the nearest unit. 1234 ms gives 1239 / 10 = 123,
            // and 1235 ms gives 124. Zero and negative times give 0.
            return (int)Math.Min(fadeMax, (fadeMs + 5) / 10);
        }

        // Device Type codes

        public static int protocol(long type)
        {
            // For type 0x0701 the protocol is 0x01 (DALI) and the sub-type is 0x07, so isRelay is
            // true. 0x0108 is DMX with sub-type 1, so isInput is true.
            return (int)(type & 0xFF);
        }

        public static int subType(long type)
        {
            return (int)((type >> 8) & 0xFF);
        }

        public static bool isRelay(long type)
        {
            return protocol(type) == protocolDali && subType(type) == 0x07;
        }

        public static bool isInput(long type)
        {
            return protocol(type) == protocolDmx && subType(type) == 0x01;
        }

        public static string protocolName(long type)
        {
            switch (protocol(type))
            {
                case protocolDali:
                    return "DALI";
                case protocolDigidim:
                    return "Digidim";
                case protocolImagine:
                    return "Imagine";
                case protocolDmx:
                    return "DMX";
            }
            return "Unknown";
        }

        public static List<KeyValuePair<int, long>> devices(string answer)
        {
            List<KeyValuePair<int, long>> found = new List<KeyValuePair<int, long>>();
            // Each entry has the form "type@address" and becomes a pair keyed by address:
            // "1793@1,264@2" gives (1, 1793) and (2, 264). Entries with no type before '@', or
            // that do not parse, are skipped.
            foreach (string entry in (answer ?? string.Empty).Split(','))
            {
                int		at = entry.IndexOf('@');
                long	type;
                int		address;
                if (at > 0 && long.TryParse(entry.Substring(0, at).Trim(), out type) && int.TryParse(entry.Substring(at + 1).Trim(), out address))
                    found.Add(new KeyValuePair<int, long>(address, type));
            }
            return found;
        }

        public static List<string> items(string answer)
        {
            // Splits on commas, trims each item and drops empty ones: " 1, ,2 " gives "1" and "2".
            return (answer ?? string.Empty).Split(',').Select(entry => entry.Trim()).Where(entry => entry.Length > 0).ToList();
        }

        /// <summary>
        /// A router address as it is read, with or without a leading "@".
        /// </summary>
        public static bool router(string ip, out int cluster, out int number)
        {
            cluster = 0;
            number = 0;
            string[]	parts = (ip ?? string.Empty).Trim().TrimStart('@').Split('.');
            // When the method returns false because a value is out of range, cluster and number
            // may still hold what TryParse parsed.
            return parts.Length == 4 && int.TryParse(parts[2], out cluster) && int.TryParse(parts[3], out number) && cluster >= 0 && cluster <= 253 && number >= 1 && number <= 254;
        }
    }
}
