/*
 * Turns a byte stream into DAQ packets one byte at a time and builds outgoing frames. Parse keeps
 * the partial frame in a buffer with a byte count, checks two start bytes, reads a big-endian
 * device number and body length, and returns a packet once the body is in and its checksum holds.
 * It resets after each frame or error. MakePacket writes an eight-byte header of start bytes,
 * device number and length ahead of the body. Parse state lives in the instance, so each stream
 * needs its own Packetizer.
 */
using System;
using System.Collections.Generic;

namespace Daq.Library.Communication;

/// <summary>
/// Byte stream protocol: parses framed, checksummed packets from a byte
/// stream and builds framed packets for sending.
/// </summary>
public class Packetizer
{
    private const int MaxBufferLength = 1500;
    /// <summary>
    /// Bytes stored for the frame in progress; its value picks which header field Parse fills.
    /// </summary>
    private int _byteCount;
    /// <summary>
    /// Body length from header bytes 6 and 7; the frame ends when the count reaches it plus 8.
    /// </summary>
    private int _dataLength;
    private uint _daqNum;
    private byte[] _buffer = new byte[MaxBufferLength];
	
    public Packetizer()
    {
        Reset();
    }

    private void Reset()
    {
        _byteCount = 0;
        _dataLength = 0;
        _buffer = new byte[MaxBufferLength];
    }

    /// <summary>
    /// Returns null for every byte except the last one of a frame whose checksum passes.
    /// </summary>
    public DaqPacket? Parse(byte value)
    {
        // Each byte is stored before the header checks, so a bad start byte is discarded by Reset;
        // a start byte in place of the second byte begins the frame again.
        _buffer[_byteCount] = value;
        _byteCount++;
        switch (_byteCount)
        {
            case 1:
                if (_buffer[0] != 68)
                {
                    Reset();
                }
                break;
            case 2:
                if (_buffer[1] != 50)
                {
                    Reset();
                    if (value == 68)
                    {
                        _buffer[0] = value;
                        _byteCount = 1;
                    }
                }
                break;
            // Bytes 2 to 5 build the device number big-endian: 00 00 01 02 gives 0, 0, 0x100, then
            // 0x102 (258).
            case 3:
                _daqNum = value;
                _daqNum <<= 8;
                break;
            case 4:
            case 5:
                _daqNum |= value;
                _daqNum <<= 8;
                break;
            case 6:
                _daqNum |= value;
                break;
            case 7:
                _dataLength = value;
                _dataLength <<= 8;
                break;
            case 8:
                _dataLength |= value;
                // A length of 1500 or more can never fit the buffer, so the frame is dropped at
                // once.
                if (_dataLength >= _buffer.Length)
                {
                    Reset();
                }
                break;
            default:
                // Fills of the whole buffer are dropped, which keeps the next write in bounds, unless
                // they complete the frame.
                if (_byteCount == _buffer.Length && _byteCount < _dataLength + 8)
                {
                    Reset();
                }
                else if (_byteCount >= _dataLength + 8)
                {
                    // The body counts its own checksum byte, so a valid body sums to 0 modulo 256:
                    // 10, 20, 226 sums to 256 and passes.
                    if (CalculateChecksum(_buffer, 8, _byteCount - 8) == 0)
                    {
                        DaqPacket packet = new()
                        {
                            DaqNum = _daqNum,
                            IpAddress = string.Empty,
                            Data = new byte[_byteCount - 8]
                        };
                        Array.Copy(_buffer, 8, packet.Data, 0, _byteCount - 8);
                        Reset();
                        return packet;
                    }

                    // After a failed checksum the next byte must be a start byte again.
                    Reset();
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// The length goes out as its low 16 bits, big-endian, and the body follows unchanged.
    /// </summary>
    public byte[] MakePacket(DaqPacket inPacket)
    {
        int dataLength = inPacket.Data.Length;
        uint daqNum = inPacket.DaqNum;
        List<byte> buffer = new()
        {
            68,
            49,
            (byte)((daqNum >> 24) & 255),
            (byte)((daqNum >> 16) & 255),
            (byte)((daqNum >> 8) & 255),
            (byte)(daqNum & 255),
            (byte)((dataLength >> 8) & 255),
            (byte)(dataLength & 255)
        };

        foreach (byte item in inPacket.Data)
        {
            buffer.Add(item);
        }

        return buffer.ToArray();
    }

    private static byte CalculateChecksum(byte[] buffer, int startByte, int length)
    {
        int sum = 0;
        for (int i = startByte; i < startByte + length; i++)
        {
            sum += buffer[i];
        }

        // Negating and masking gives the two's complement of the byte sum, which is 0 just when
        // the sum is a multiple of 256.
        sum = -sum;
        sum &= 255;
        return (byte)sum;
    }
}
