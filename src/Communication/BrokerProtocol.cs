using System;

namespace Daq.Library.Communication;

/// <summary>
/// Defines the wire protocol between Daq.Broker and the application.
/// Both ends exchange a five-byte handshake (magic + protocol version);
/// afterwards the broker sends length-prefixed frames that carry the
/// source IPv4 address of each datagram.
///
/// Frame layout (big-endian):
///   bytes 0..1   uint16 PayloadLength           (body bytes only)
///   bytes 2..5   byte[4] SourceIPv4             (network byte order)
///   bytes 6..N   byte[PayloadLength] body
/// </summary>
public static class BrokerProtocol
{
    public const int UdpListenPort = 21235;
    public const int BrokerTcpPort = 21236;
    public const byte ProtocolVersion = 1;

    /// <summary>
    /// Four magic bytes followed by one version byte make up the five-byte handshake.
    /// </summary>
    private static readonly byte[] HandshakeMagic = { (byte)'D', (byte)'Q', (byte)'B', (byte)'K' };

    public const int HandshakeLength = 5;
    public const int FrameHeaderLength = 6;

    /// <summary>
    /// Encode the five-byte opening handshake.
    /// </summary>
    public static byte[] EncodeHandshake()
    {
        var buffer = new byte[HandshakeLength];
        Array.Copy(HandshakeMagic, buffer, HandshakeMagic.Length);
        buffer[4] = ProtocolVersion;
        return buffer;
    }

    /// <summary>
    /// Validate a candidate handshake buffer; on success returns true.
    /// </summary>
    public static bool TryValidateHandshake(ReadOnlySpan<byte> buffer, out string? error)
    {
        // The length must match exactly; a longer buffer is rejected even if it starts with a
        // valid handshake.
        if (buffer.Length != HandshakeLength)
        {
            error = $"Daq.Broker handshake length mismatch (expected {HandshakeLength} bytes).";
            return false;
        }

        for (int i = 0; i < HandshakeMagic.Length; i++)
        {
            if (buffer[i] != HandshakeMagic[i])
            {
                error = "Daq.Broker handshake magic mismatch; the listening process is not a Daq.Broker instance.";
                return false;
            }
        }

        // The byte after the magic is the version; a different value means a peer speaking another
        // protocol revision.
        if (buffer[HandshakeMagic.Length] != ProtocolVersion)
        {
            error = $"Daq.Broker protocol version mismatch (broker={buffer[HandshakeMagic.Length]}, expected={ProtocolVersion}). Another version of the application may already be running.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Encode a broker-to-application frame: 16-bit length prefix + source
    /// IPv4 (4 bytes, network byte order) + payload bytes.
    /// </summary>
    public static byte[] EncodeFrame(byte[] sourceIPv4Bytes, byte[] payload)
    {
        if (sourceIPv4Bytes.Length != 4)
        {
            throw new ArgumentException("IPv4 address must be exactly 4 bytes.", nameof(sourceIPv4Bytes));
        }
        // The length field is 16 bits, so payloads above 65535 bytes cannot be framed.
        if (payload.Length > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), "Payload exceeds maximum frame length.");
        }

        var frame = new byte[FrameHeaderLength + payload.Length];
        var length = (ushort)payload.Length;
        // Big-endian length: a 300-byte payload is written as 0x01, 0x2C.
        frame[0] = (byte)(length >> 8);
        frame[1] = (byte)(length & 0xFF);
        Array.Copy(sourceIPv4Bytes, 0, frame, 2, 4);
        Array.Copy(payload, 0, frame, FrameHeaderLength, payload.Length);
        return frame;
    }

    /// <summary>
    /// Decode a frame header from a fixed-length buffer; payload-length is
    /// returned but the body still has to be read separately by the caller.
    /// </summary>
    public static (ushort payloadLength, byte[] sourceIPv4) DecodeFrameHeader(ReadOnlySpan<byte> header)
    {
        if (header.Length != FrameHeaderLength)
        {
            throw new ArgumentException($"Frame header must be exactly {FrameHeaderLength} bytes.", nameof(header));
        }

        // Reverses EncodeFrame; header bytes 0x01, 0x2C give a length of 300.
        var payloadLength = (ushort)((header[0] << 8) | header[1]);
        var ipBytes = header.Slice(2, 4).ToArray();
        return (payloadLength, ipBytes);
    }
}
