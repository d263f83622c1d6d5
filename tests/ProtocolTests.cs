/*
 * The protocol rules every command rests on: how PacketBuilder frames a command, how PacketFramer
 * reassembles and filters a byte stream, and how system parameters are decoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evtebex.HB160.Fingerprint;
using Xunit;

/// <summary>
/// Checks the packet layer with no transport. It covers how PacketBuilder frames a command and how
/// PacketChecksum validates it, how PacketFramer rebuilds frames from chunks, skips junk and raises
/// PowerOnSignalReceived and ProtocolError, and how FingerprintModuleParameters.Parse reads its
/// fields. Acknowledge builds the reference reply that the framer tests feed in and expect to read
/// back.
/// </summary>
public class ProtocolTests
{
    // Acknowledge for address FFFFFFFF with confirmation 0 and parameters 12 34.
    private static byte[] Acknowledge(byte type = 0x07)
    {
        var packet = new byte[] { 0xEF, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, type, 0x00, 0x05, 0x00, 0x12, 0x34, 0x00, 0x00 };
        // The checksum is the sum of bytes 6 to 11, which are type, length, confirmation and
        // parameters. Here that is 0x07 + 0x05 + 0x12 + 0x34 = 0x52, stored big-endian in the last
        // two bytes as 00 52.
        int sum = packet.Skip(6).Take(6).Sum(value => value);
        packet[12] = (byte)(sum >> 8);
        packet[13] = (byte)sum;
        return packet;
    }

    [Fact]
    public void BuildCommandFramesAddressTypeLengthPayloadAndChecksum()
    {
        byte[] packet = PacketBuilder.BuildCommand(0x01020304, FingerprintCommand.StoreTemplate, new byte[] { 0x01, 0x00, 0x05 });

        // Length 0x0006 counts the command byte, three payload bytes and two checksum bytes. The
        // checksum 0x0013 is 0x01 + 0x06 + 0x06 + 0x01 + 0x05, summed over type, length, command
        // and payload.
        Assert.Equal(new byte[] { 0xEF, 0x01, 0x01, 0x02, 0x03, 0x04, 0x01, 0x00, 0x06, 0x06, 0x01, 0x00, 0x05, 0x00, 0x13 }, packet);
        Assert.True(PacketChecksum.Validate(packet));
        // Flipping a single payload byte must make validation fail.
        packet[10] ^= 0xFF;
        Assert.False(PacketChecksum.Validate(packet));
    }

    [Fact]
    public void FramerJoinsAFrameSplitAcrossAppendsAfterJunkAndPowerOnBytes()
    {
        var framer = new PacketFramer();
        int powerOnSignals = 0;
        framer.PowerOnSignalReceived += () => powerOnSignals++;
        byte[] packet = Acknowledge();

        // 0x55 is counted as the power-on signal and 0x13 is skipped as junk. The frame then
        // arrives as one byte, then seven bytes, then the rest, and no packet is reported until it
        // is complete.
        framer.Append(new byte[] { 0x55, 0x13 }.Concat(packet.Take(1)).ToArray());
        Assert.False(framer.TryReadPacket(out _));
        framer.Append(packet.Skip(1).Take(7).ToArray());
        Assert.False(framer.TryReadPacket(out _));
        framer.Append(packet.Skip(8).ToArray());

        Assert.True(framer.TryReadPacket(out FingerprintPacket read));
        Assert.Equal(1, powerOnSignals);
        Assert.Equal(FingerprintPacketType.Acknowledge, read.PacketType);
        Assert.Equal(0xFFFFFFFFu, read.DeviceAddress);
        Assert.Equal(FingerprintConfirmationCode.Success, read.ConfirmationCode);
        Assert.Equal(new byte[] { 0x12, 0x34 }, read.Parameters);
        Assert.False(framer.TryReadPacket(out _));
    }

    public static IEnumerable<object[]> BadFrames()
    {
        byte[] badChecksum = Acknowledge();
        badChecksum[13] ^= 0x01;
        byte[] badLength = Acknowledge();
        // The length field becomes 2 instead of 5.
        badLength[8] = 0x02;
        yield return new object[] { badChecksum, FingerprintError.InvalidChecksum };
        yield return new object[] { Acknowledge(type: 0x05), FingerprintError.InvalidPacketType };
        yield return new object[] { badLength, FingerprintError.InvalidPacketLength };
    }

    [Theory]
    [MemberData(nameof(BadFrames))]
    public void FramerDropsABadFrameAndReadsTheGoodOneAfterIt(byte[] bad, FingerprintError expected)
    {
        var framer = new PacketFramer();
        var errors = new List<FingerprintError>();
        framer.ProtocolError += error => errors.Add(error.Error);

        // The bad frame and a good one arrive in one append, so the framer must recover inside the
        // same buffer and still find the second frame.
        framer.Append(bad.Concat(Acknowledge()).ToArray());

        // Only the first reported error is checked against the expected kind.
        Assert.Equal(expected, errors.First());
        Assert.True(framer.TryReadPacket(out FingerprintPacket read));
        Assert.Equal(new byte[] { 0x12, 0x34 }, read.Parameters);
        Assert.False(framer.TryReadPacket(out _));
    }

    [Theory]
    [InlineData(0, 32)]
    [InlineData(3, 256)]
    public void ParametersParseFieldsAndPacketSizeCode(byte code, int bytes)
    {
        // Fields are big-endian 16-bit words. The 100 at bytes 4-5 is the database size, bytes
        // 8-11 give the address 0x12345678, and the code at bytes 12-13 picks the packet size: 0
        // gives 32 bytes and 3 gives 256.
        var data = new byte[] { 0, 4, 0, 32, 0, 100, 0, 3, 0x12, 0x34, 0x56, 0x78, 0, code, 0, 12 };

        FingerprintModuleParameters parameters = FingerprintModuleParameters.Parse(data);

        Assert.Equal(bytes, parameters.PacketSizeBytes);
        Assert.Equal(100, parameters.DatabaseSize);
        Assert.Equal(0x12345678u, parameters.DeviceAddress);
        Assert.Equal(115200, parameters.BaudRate);
    }

    [Fact]
    public void ParametersRejectAnUnknownPacketSizeCodeAndShortData()
    {
        // Code 4 is outside the accepted codes and throws ArgumentOutOfRangeException. Cutting the
        // same data to 15 of its 16 bytes throws ArgumentException instead.
        var data = new byte[] { 0, 4, 0, 32, 0, 100, 0, 3, 0, 0, 0, 0, 0, 4, 0, 6 };

        Assert.Throws<ArgumentOutOfRangeException>(() => FingerprintModuleParameters.Parse(data));
        Assert.Throws<ArgumentException>(() => FingerprintModuleParameters.Parse(data.AsSpan(0, 15)));
    }
}
