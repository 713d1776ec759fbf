using System.Text;

namespace LantaLin.Core.Hub;

// Just enough MQTT to talk to a broker.
//
// MQTT is length-prefixed: every packet says how many bytes it is. So reading is buffered —
// bytes go in as they arrive and a packet comes out only once it is whole. A socket does not
// respect packet boundaries, so this has to.
internal abstract record MqttPacket
{
    public sealed record ConnectAcknowledged(byte Code) : MqttPacket;

    // Two acknowledgements are equal when they carry the same packet id and the same granted codes.
    public sealed record SubscribeAcknowledged(ushort PacketId, IReadOnlyList<byte> Granted) : MqttPacket
    {
        /// <summary>
        /// The generated record equality would compare the Granted lists by reference; this
        /// compares their contents.
        /// </summary>
        public bool Equals(SubscribeAcknowledged? other) =>
            other is not null && PacketId == other.PacketId && Granted.SequenceEqual(other.Granted);

        /// <summary>
        /// Equal acknowledgements always have the same number of granted codes, so hashing the
        /// count keeps hashes consistent with Equals.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(PacketId, Granted.Count);
    }

    // A publish above QoS 0 carries a packet id, because the publisher has to know the
    // broker got it.
    public sealed record Publish(string Topic, ushort? PacketId) : MqttPacket;

    public sealed record Pong : MqttPacket;
    public sealed record Other(byte Type) : MqttPacket;

    public sealed class Malformed : Exception { public Malformed() : base("Not MQTT.") { } }

    public static byte[] Connect(string clientId, string username, string password, ushort keepAlive)
    {
        byte header = 0x10;                             // CONNECT
        var body   = new List<byte>();
        body.AddRange(Text("MQTT"));                    // protocol name
        body.Add(4);                                    // protocol level: 3.1.1
        body.Add(0b1100_0010);                          // username + password, clean session
        body.AddRange(UInt16(keepAlive));
        body.AddRange(Text(clientId));
        body.AddRange(Text(username));
        body.AddRange(Text(password));
        return Packet(header, body.ToArray());
    }

    // One topic, requested at QoS 1.
    public static byte[] Subscribe(string topic, ushort packetId)
    {
        byte header = 0x82;                             // SUBSCRIBE, and the flags it is obliged to carry
        var body   = UInt16(packetId).Concat(Text(topic)).Append((byte)1).ToArray();
        return Packet(header, body);
    }

    // Acknowledge a QoS 1 publish. PUBACK is 0x40 with the packet id as its only content.
    //
    // Without it the broker re-sends the message: acknowledgement is what stops the delivery loop.
    public static byte[] PublishAcknowledgement(ushort packetId) => Packet(0x40, UInt16(packetId));

    public static byte[] Ping       => [0xC0, 0];
    public static byte[] Disconnect => [0xE0, 0];

    // A whole packet out of the buffer, or null if the bytes are not all here yet.
    public static MqttPacket? Read(List<byte> buffer)
    {
        var frame = Frame(buffer);
        if (frame is not { } f) return null;

        var (type, body) = (f.Type, f.Body);

        switch (type >> 4)
        {
            // CONNACK carries a session-present byte first; the return code is the second byte.
            case 2:  if (body.Length != 2) throw new Malformed(); return new ConnectAcknowledged(body[1]);
            // SUBACK carries the packet id, then one granted code per requested topic.
            case 9:  if (body.Length < 3)  throw new Malformed(); return new SubscribeAcknowledged(UInt16(body, 0), body[2..]);
            case 3:  // PUBLISH
                var qos    = (type >> 1) & 0x03;
                if (body.Length < 2) throw new Malformed();
                var length = UInt16(body, 0);
                // The topic and, above QoS 0, the packet id must fit in the body; the payload
                // after them is not returned.
                if (body.Length < 2 + length + (qos > 0 ? 2 : 0)) throw new Malformed();
                var topic  = Encoding.UTF8.GetString(body, 2, length);
                return new Publish(topic, qos > 0 ? UInt16(body, 2 + length) : null);
            case 13: return new Pong();
            default: return new Other((byte)(type >> 4));
        }
    }

    // The fixed header gives the length as seven bits per byte, little end first — so it
    // takes between one and four bytes to say how long the rest of the packet is.
    //
    // Takes the packet out of the buffer, or returns null when there is not enough of it yet.
    public static (byte Type, byte[] Body)? Frame(List<byte> buffer)
    {
        var length = 0;
        for (var i = 1; i <= 4; i++)
        {
            if (i >= buffer.Count) return null;                                  // not arrived yet
            // Each byte adds seven bits, low group first: 0xC1 0x02 gives 0x41 + 2 × 128 = 321.
            length += (buffer[i] & 0x7F) << (7 * (i - 1));
            if ((buffer[i] & 0x80) == 0)
            {
                var start = i + 1;
                // Nothing is removed while a packet is incomplete, so a later call with more bytes
                // parses it again from the start.
                if (buffer.Count < start + length) return null;                  // body not arrived yet
                var type = buffer[0];
                var body = buffer.GetRange(start, length).ToArray();
                // Consumes the packet from the caller's buffer so the next call starts at the next
                // packet.
                buffer.RemoveRange(0, start + length);
                return (type, body);
            }
        }
        throw new Malformed();                                                   // four length bytes and no terminator
    }

    // Fixed header: [type] [remaining length], 7 bits at a time.
    public static byte[] Packet(byte header, ReadOnlySpan<byte> body)
    {
        // Room for the type byte plus at most four length bytes.
        var packet = new List<byte>(body.Length + 5) { header };
        var length = body.Length;
        do
        {
            // Mirrors Frame: 321 encodes as 0xC1 0x02, and a zero-length body still writes one
            // length byte.
            var digit = (byte)(length % 128);
            length /= 128;
            packet.Add(length > 0 ? (byte)(digit | 0x80) : digit);
        }
        while (length > 0);
        packet.AddRange(body);
        return [.. packet];
    }

    static byte[] Text(string text)
    {
        var utf8 = Encoding.UTF8.GetBytes(text);
        // The prefix counts UTF-8 bytes, not characters, so "é" counts as two.
        return [.. UInt16((ushort)utf8.Length), .. utf8];
    }

    /// <summary>
    /// Two-byte fields are high byte first, unlike the remaining length.
    /// </summary>
    static byte[] UInt16(ushort value) => [(byte)(value >> 8), (byte)(value & 0xFF)];

    static ushort UInt16(byte[] bytes, int index) => (ushort)((bytes[index] << 8) | bytes[index + 1]);
}
