/*
 * Tests the byte framing of DAQ packets and the broker's handshake and frame encoding. Frame
 * builds a D2 frame the way the tests expect a unit to send one. It holds 'D' '2', the device
 * number in four big-endian bytes, a two-byte big-endian length, and the body plus a checksum byte
 * that makes the body sum zero modulo 256. The Packetizer is fed one byte at a time, and the D1
 * frames it builds for sending carry no checksum.
 */
using System;
using System.Linq;
using Daq.Library.Communication;
using Xunit;

namespace Daq.Library.Tests;

public class CommunicationTests
{
    internal static byte[] Frame(uint deviceNumber, params byte[] body)
    {
        // Body C9 05 sums to 0xCE, so -0xCE & 255 gives 0x32, and C9 + 05 + 32 = 0x100.
        var checksum = (byte)(-body.Sum(b => b) & 255);
        var bodyWithChecksum = body.Append(checksum).ToArray();
        return new byte[]
        {
            (byte)'D', (byte)'2',
            (byte)(deviceNumber >> 24), (byte)(deviceNumber >> 16), (byte)(deviceNumber >> 8), (byte)deviceNumber,
            (byte)(bodyWithChecksum.Length >> 8), (byte)bodyWithChecksum.Length
        }.Concat(bodyWithChecksum).ToArray();
    }

    private static DaqPacket? ParseAll(Packetizer packetizer, byte[] bytes)
    {
        DaqPacket? packet = null;
        foreach (var value in bytes)
        {
            // Parse gives null until a byte completes a frame, so ?? keeps the last packet found.
            packet = packetizer.Parse(value) ?? packet;
        }

        return packet;
    }

    [Fact]
    public void PacketizerParsesChecksummedFramesAndBuildsD1Frames()
    {
        var packetizer = new Packetizer();

        // A stray 0x00 ahead of the frame is skipped, and the packet is still found.
        var packet = ParseAll(packetizer, new byte[] { 0x00 }.Concat(Frame(0x01020304, 0xC9, 0x05)).ToArray());

        Assert.NotNull(packet);
        Assert.Equal(0x01020304u, packet!.DaqNum);
        Assert.Equal(new byte[] { 0xC9, 0x05, 0x32 }, packet.Data);
        // 1491 body bytes plus the checksum give 1492 bytes of Data.
        Assert.Equal(1492, ParseAll(packetizer, Frame(7, new byte[1491]))?.Data.Length);

        var built = packetizer.MakePacket(new DaqPacket { DaqNum = 258, Data = new byte[] { 0x49, 0x02 } });
        Assert.Equal(new byte[] { (byte)'D', (byte)'1', 0, 0, 1, 2, 0, 2, 0x49, 0x02 }, built);
    }

    [Fact]
    public void PacketizerDropsAFrameWithABadChecksum()
    {
        var frame = Frame(1, 0x10, 0x20);
        // Raising the checksum byte by one breaks the zero sum, so no packet comes out.
        frame[^1]++;

        Assert.Null(ParseAll(new Packetizer(), frame));
    }

    [Fact]
    public void BrokerHandshakeAndFramesRoundTrip()
    {
        Assert.True(BrokerProtocol.TryValidateHandshake(BrokerProtocol.EncodeHandshake(), out var error));
        Assert.Null(error);

        var otherVersion = BrokerProtocol.EncodeHandshake();
        // Byte 4 follows the four magic bytes and holds the version, so 2 gives a version
        // mismatch.
        otherVersion[4] = 2;
        Assert.False(BrokerProtocol.TryValidateHandshake(otherVersion, out error));
        Assert.Contains("version mismatch", error);
        Assert.False(BrokerProtocol.TryValidateHandshake(new byte[] { (byte)'X', (byte)'Q', (byte)'B', (byte)'K', 1 }, out error));
        Assert.Contains("magic mismatch", error);

        var payload = new byte[300];
        payload[299] = 7;
        // A 300-byte payload makes the length need both bytes, and its last byte 7 shows the
        // payload is copied to its end.
        var frame = BrokerProtocol.EncodeFrame(new byte[] { 127, 0, 0, 1 }, payload);
        var (length, source) = BrokerProtocol.DecodeFrameHeader(frame.AsSpan(0, BrokerProtocol.FrameHeaderLength));

        Assert.Equal(300, length);
        Assert.Equal(new byte[] { 127, 0, 0, 1 }, source);
        Assert.Equal(payload, frame.Skip(BrokerProtocol.FrameHeaderLength).ToArray());
    }
}
