/*
 * Builds and reads FIX 4.4 tag=value messages as raw bytes. Encode writes the header fields, then
 * the caller's body fields, then adds BeginString and BodyLength in front and a three-digit
 * CheckSum at the end, all computed on the ASCII bytes. On receive, Framer buffers TCP chunks,
 * uses the 9= length to cut out complete messages and hands each one to Parse. Parse splits the
 * SOH-delimited fields into a Message whose Fields list keeps wire order. The format helpers use
 * the invariant culture, so text on the wire does not depend on the machine's locale.
 */
using System.Globalization;
using System.Text;

namespace MineTia.Core.Fix;

/// <summary>
/// FIX 4.4 tag=value codec with byte-accurate BodyLength (9) and CheckSum (10).
/// </summary>
public static class FixCodec
{
    /// <summary>
    /// Field terminator: every field ends with this byte, including the final CheckSum field.
    /// </summary>
    public const byte Soh = 0x01;
    public const string BeginString = "FIX.4.4";

    // Message types.
    public const string Logon = "A";
    public const string Logout = "5";
    public const string Heartbeat = "0";
    public const string TestRequest = "1";
    public const string Reject = "3";
    public const string ResendRequest = "2";
    public const string SequenceReset = "4";
    public const string MarketDataRequest = "V";
    public const string MdSnapshot = "W";
    public const string MdIncremental = "X";
    public const string MdReject = "Y";
    public const string SecurityListRequest = "x";
    public const string SecurityList = "y";
    public const string NewOrderSingle = "D";
    public const string ExecutionReport = "8";
    public const string OrderCancelRequest = "F";
    public const string OrderCancelReject = "9";
    public const string BusinessReject = "j";

    /// <summary>
    /// Turns a MsgType (35) into a log label; any value not in the table comes back as Msg(value),
    /// so "Q" gives "Msg(Q)".
    /// </summary>
    public static string MsgTypeName(string mt) => mt switch
    {
        Logon => "Logon(A)",
        Logout => "Logout(5)",
        Heartbeat => "Heartbeat(0)",
        TestRequest => "TestRequest(1)",
        Reject => "Reject(3)",
        ResendRequest => "ResendRequest(2)",
        SequenceReset => "SequenceReset(4)",
        MarketDataRequest => "MarketDataRequest(V)",
        MdSnapshot => "MDSnapshot(W)",
        MdIncremental => "MDIncremental(X)",
        MdReject => "MDReject(Y)",
        SecurityListRequest => "SecurityListRequest(x)",
        SecurityList => "SecurityList(y)",
        NewOrderSingle => "NewOrderSingle(D)",
        ExecutionReport => "ExecutionReport(8)",
        OrderCancelRequest => "OrderCancelRequest(F)",
        OrderCancelReject => "OrderCancelReject(9)",
        BusinessReject => "BusinessReject(j)",
        _ => $"Msg({mt})"
    };

    /// <summary>Encode a message. <paramref name="body"/> is the ordered fields after the
    /// header (35/34/49/50/52/56/57 are added here; callers must never include 34).</summary>
    public static byte[] Encode(string msgType, string sender, string target, int seqNum,
        IReadOnlyList<(int, string)> body, DateTime? sendingTimeUtc = null,
        string? senderSubId = null, string? targetSubId = null)
    {
        var sb = new StringBuilder(256);
        // Appends one tag=value field plus its SOH; the order of the calls below is the order on
        // the wire.
        void F(int tag, string val) => sb.Append(tag).Append('=').Append(val).Append((char)Soh);

        F(35, msgType);
        F(34, seqNum.ToString(CultureInfo.InvariantCulture));
        F(49, sender);
        if (!string.IsNullOrEmpty(senderSubId)) F(50, senderSubId);
        // SendingTime defaults to the current UTC time with millisecond precision; a supplied
        // value is formatted as given, without converting its Kind.
        F(52, (sendingTimeUtc ?? DateTime.UtcNow).ToString("yyyyMMdd-HH:mm:ss.fff", CultureInfo.InvariantCulture));
        F(56, target);
        if (!string.IsNullOrEmpty(targetSubId)) F(57, targetSubId);
        foreach (var (tag, val) in body) F(tag, val);

        // BodyLength must count bytes, not chars. Encoding.ASCII turns each non-ASCII char into a
        // single '?' byte, so the measured array is exactly what gets sent.
        var bodyBytes = Encoding.ASCII.GetBytes(sb.ToString());
        // 8 and 9 always prefix the body.
        var pre = Encoding.ASCII.GetBytes($"8={BeginString}\u0001" + $"9={bodyBytes.Length}\u0001");
        // CheckSum is the sum of every byte before the 10= field, 8 and 9 included, taken mod 256.
        // A sum of 1234 gives 1234 % 256 = 210, written as 10=210; a sum of 261 gives 005 through
        // the D3 padding.
        int sum = 0;
        foreach (var b in pre) sum += b;
        foreach (var b in bodyBytes) sum += b;
        var tail = Encoding.ASCII.GetBytes($"10={sum % 256:D3}\u0001");

        var full = new byte[pre.Length + bodyBytes.Length + tail.Length];
        Buffer.BlockCopy(pre, 0, full, 0, pre.Length);
        Buffer.BlockCopy(bodyBytes, 0, full, pre.Length, bodyBytes.Length);
        Buffer.BlockCopy(tail, 0, full, pre.Length + bodyBytes.Length, tail.Length);
        return full;
    }

    /// <summary>Parse one complete framed message (caller already framed via BodyLength).</summary>
    public static Message Parse(ReadOnlySpan<byte> raw)
    {
        var msg = new Message();
        int i = 0;
        // Scans one field at a time: the first '=' after the field start splits tag from value, so
        // any later '=' stays inside the value, and the next SOH ends the field.
        while (i < raw.Length)
        {
            int eq = -1, soh = -1;
            for (int j = i; j < raw.Length; j++)
            {
                if (raw[j] == (byte)'=' && eq < 0) eq = j;
                else if (raw[j] == Soh) { soh = j; break; }
            }
            // A trailing fragment without an SOH, or any field with no '=', stops parsing; the
            // fields read so far are kept.
            if (soh < 0 || eq < 0) break;
            // A non-numeric tag is skipped, and parsing resumes after its SOH.
            if (!int.TryParse(Encoding.ASCII.GetString(raw.Slice(i, eq - i)), out int tag)) { i = soh + 1; continue; }
            string val = Encoding.ASCII.GetString(raw.Slice(eq + 1, soh - eq - 1));
            // Every field is kept in order, headers included, so repeated tags are preserved for
            // Preview and for direct walks over Fields.
            msg.Fields.Add((tag, val));
            switch (tag)
            {
                case 35: msg.MsgType = val; break;
                case 49: msg.Sender = val; break;
                case 56: msg.Target = val; break;
                // An unparsable SeqNum leaves the message's SeqNum at 0.
                case 34: int.TryParse(val, out var seq); msg.SeqNum = seq; break;
            }
            i = soh + 1;
        }
        return msg;
    }

    public sealed class Message
    {
        public string MsgType = string.Empty;
        public string Sender = string.Empty;
        public string Target = string.Empty;
        public int SeqNum;
        public readonly List<(int Tag, string Value)> Fields = new();

        /// <summary>
        /// Returns only the first occurrence; values of a tag repeated inside a group need a walk
        /// over Fields.
        /// </summary>
        public string? First(int tag) { foreach (var (t, v) in Fields) if (t == tag) return v; return null; }
        /// <summary>
        /// Missing or non-integer values yield the fallback, so Int on an absent tag gives 0 by
        /// default.
        /// </summary>
        public int Int(int tag, int fallback = 0) => int.TryParse(First(tag), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        /// <summary>
        /// NumberStyles.Any with the invariant culture takes '.' as the decimal point and also
        /// accepts signs, exponents and thousands separators.
        /// </summary>
        public double Double(int tag, double fallback = 0) => double.TryParse(First(tag), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        /// <summary>
        /// Pipe-joined view of all fields for logs, such as 35=A|34=1.
        /// </summary>
        public string Preview() => string.Join('|', Fields.Select(f => $"{f.Tag}={f.Value}"));
    }

    /// <summary>The tag numbers, under the codec's name: the same constants as <see cref="FixTags"/>.</summary>
    public abstract class Tag : FixTags;

    /// <summary>Stateful TCP framer: accumulates bytes, emits complete messages using 9=.</summary>
    public sealed class Framer
    {
        /// <summary>
        /// Holds received bytes until a whole frame is present; a partial message waits here for
        /// the next Push.
        /// </summary>
        private readonly List<byte> _buf = new(16 * 1024);

        /// <summary>
        /// Framing runs eagerly into a list, so the buffer changes as soon as Push is called,
        /// whether or not the result is enumerated. One chunk can yield zero, one or several
        /// messages.
        /// </summary>
        public IEnumerable<Message> Push(ReadOnlySpan<byte> chunk)
        {
            _buf.AddRange(chunk);
            var results = new List<Message>();
            while (TryFrameLength(out int total))
            {
                // Any bytes before the 9= field, such as 8=FIX.4.4, stay in the frame and are
                // parsed with it.
                var bytes = _buf.GetRange(0, total).ToArray();
                _buf.RemoveRange(0, total);
                results.Add(FixCodec.Parse(bytes));
            }
            return results;
        }

        /// <summary>
        /// Finds the frame end by locating 9=, reading its integer up to the SOH, skipping bodyLen
        /// bytes and taking the next SOH as the end of 10=. With 8=FIX.4.4 first, 9= sits at index
        /// 10, the length 5 ends at the SOH on index 13, the body is bytes 14–18, and the frame
        /// ends at the first SOH from index 19 on.
        /// </summary>
        private bool TryFrameLength(out int total)
        {
            total = 0;
            // The span views the list's backing array and is valid only until _buf changes, which
            // is why the negative branch re-enters to get a fresh span.
            var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_buf);
            int p = IndexOf(span, "9="u8, 0);
            if (p < 0) return false;
            int fieldStart = p + 2;
            int end = IndexOfByte(span, Soh, fieldStart);
            if (end < 0) return false;
            // A length that does not parse as an integer returns false and leaves the buffer as it
            // is.
            if (!int.TryParse(Encoding.ASCII.GetString(span.Slice(fieldStart, end - fieldStart)), out int bodyLen)) return false;
            int bodyStart = end + 1;
            if (bodyLen < 0)
            {
                // A negative BodyLength cannot frame anything: drop it and resync on what follows.
                _buf.RemoveRange(0, bodyStart);
                return TryFrameLength(out total);
            }
            // Waits until at least bodyLen plus four bytes follow the length field, so the trailer
            // search starts only once the body has arrived.
            if (bodyLen > span.Length - bodyStart - 4) return false;
            int trailerStart = bodyStart + bodyLen;
            // The first SOH at or after the body end closes the 10= field; total runs up to and
            // including that SOH.
            int tEnd = IndexOfByte(span, Soh, trailerStart);
            if (tEnd < 0) return false;
            total = tEnd + 1;
            return true;
        }

        private static int IndexOf(ReadOnlySpan<byte> hay, ReadOnlySpan<byte> needle, int start)
        {
            for (int i = start; i + needle.Length <= hay.Length; i++)
                if (hay.Slice(i, needle.Length).SequenceEqual(needle)) return i;
            return -1;
        }
        private static int IndexOfByte(ReadOnlySpan<byte> hay, byte b, int start)
        {
            for (int i = start; i < hay.Length; i++) if (hay[i] == b) return i;
            return -1;
        }
    }

    // ------------------------------------------------------------------
    // Helpers.
    // ------------------------------------------------------------------

    /// <summary>Contract size by symbol digits: 5d→100000, 3d→1000, 2d→100.</summary>
    public static double ContractSizeForDigits(int digits) =>
        digits <= 0 ? 100000 : Math.Pow(10, digits);

    /// <summary>
    /// Up to five decimals with trailing zeros dropped: 1.10 gives "1.1", 2.0 gives "2", and
    /// 1.123456 rounds to "1.12346".
    /// </summary>
    public static string Px(double v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Same shape with at most two decimals, so 0.50 gives "0.5".
    /// </summary>
    public static string Qty(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Same layout that Encode writes into SendingTime (52).
    /// </summary>
    public static string FixTimeUtc(DateTime utc) => utc.ToString("yyyyMMdd-HH:mm:ss.fff", CultureInfo.InvariantCulture);
}
