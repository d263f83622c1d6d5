/*
 * Stand-in for the HB160 fingerprint module itself (a device, not rebuilt here). It frames the
 * command packets it receives (EF 01, address, type, length, payload, 16-bit sum) and answers each
 * with an acknowledge packet computed from its own state: one current image (the finger on the
 * sensor, which DownloadImage replaces), two char buffers, a template library, notepad pages,
 * registers, password, address and a key. A feature is the SHA-256 of the image, and a score is
 * ten points for each feature byte that two templates share. It never sends the 0x55 power-on
 * byte. Receive is the whole core, so tests can run it in-process behind a pty.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Hb160Module
{
    /// <summary>
    /// 指纹模块替身：解析命令包并根据自身状态应答。
    /// </summary>
    public sealed class SimulatedModule
    {
        public const int LibrarySize = 100;
        private const int NotepadPageCount = 16;

        private readonly List<byte> m_received = new List<byte>();
        private readonly byte[][] m_library = new byte[LibrarySize][];
        private readonly byte[][] m_charBuffers = new byte[3][];
        private readonly byte[][] m_notepad = new byte[NotepadPageCount][];
        private readonly byte[] m_serialNumber = RandomNumberGenerator.GetBytes(32);
        private byte[] m_image = new byte[256];
        private byte[] m_key;
        private bool m_keyLocked;
        private uint m_password;
        private byte m_baudMultiplier = 6;
        private byte m_securityLevel = 3;
        private byte m_packetSizeCode = 2;

        public SimulatedModule()
        {
            for (int index = 0; index < m_image.Length; index++) m_image[index] = (byte)(index * 31 + 7);
            for (int page = 0; page < NotepadPageCount; page++) m_notepad[page] = new byte[32];
        }

        /// <summary>模块当前地址；应答从这个地址发出。出厂时由宿主设定，之后由 SetDeviceAddress 修改。</summary>
        public uint Address { get; set; } = 0xFFFFFFFF;

        /// <summary>
        /// Appends bytes read from the line and returns the acknowledge packets for every complete
        /// command among them; bytes that do not form a valid command packet are dropped.
        /// </summary>
        public byte[] Receive(ReadOnlySpan<byte> data)
        {
            var output = new List<byte>();
            m_received.AddRange(data.ToArray());
            while (m_received.Count >= 2)
            {
                if (m_received[0] != 0xEF || m_received[1] != 0x01)
                {
                    m_received.RemoveAt(0);
                    continue;
                }

                if (m_received.Count < 9) break;
                int length = (m_received[7] << 8) | m_received[8];
                if (length < 3)
                {
                    m_received.RemoveAt(0);
                    continue;
                }

                if (m_received.Count < 9 + length) break;
                byte[] packet = m_received.GetRange(0, 9 + length).ToArray();
                int checksum = (packet[packet.Length - 2] << 8) | packet[packet.Length - 1];
                if (packet[6] != 0x01 || checksum != Sum(packet, 6, length + 1))
                {
                    m_received.RemoveAt(0);
                    continue;
                }

                m_received.RemoveRange(0, packet.Length);
                uint replyAddress = Address;
                foreach (byte[] payload in Execute(packet[9], packet.AsSpan(10, length - 3).ToArray()))
                {
                    output.AddRange(Acknowledge(replyAddress, payload));
                }
            }

            return output.ToArray();
        }

        private IEnumerable<byte[]> Execute(byte command, byte[] p)
        {
            switch (command)
            {
                case 0x01: // GetImage
                case 0x29: // GetEnrollImage
                    return One(m_image.Length == 0 ? (byte)0x02 : (byte)0x00);
                case 0x02: // GenerateFeature
                    if (p.Length < 1 || p[0] < 1 || p[0] > 2) return One(0x01);
                    if (m_image.Length == 0) return One(0x15);
                    m_charBuffers[p[0]] = Feature();
                    return One(0x00);
                case 0x03: // Match
                {
                    if (p.Length < 2 || !IsBuffer(p[0]) || !IsBuffer(p[1])) return One(0x01);
                    int score = Score(m_charBuffers[p[0]], m_charBuffers[p[1]]);
                    return score >= 50 * m_securityLevel ? One(0x00, Word(score)) : One(0x08, Word(score));
                }
                case 0x04: // Search: level, start page, page count, over char buffer 1
                    if (p.Length < 5) return One(0x01);
                    return Found(Search(m_charBuffers[1], p[0], (p[1] << 8) | p[2], (p[3] << 8) | p[4]));
                case 0x3E: // SearchCurrentFingerprint: the image on the sensor over the whole library
                    return Found(Search(Feature(), m_securityLevel, 0xFFFF, 0));
                case 0x05: // GenerateTemplate merges both char buffers
                    if (m_charBuffers[1] == null || Score(m_charBuffers[1], m_charBuffers[2]) < 50 * m_securityLevel) return One(0x0A);
                    m_charBuffers[2] = m_charBuffers[1];
                    return One(0x00);
                case 0x06: // StoreTemplate: buffer, page
                case 0xE3: // SecurityStoreTemplate: buffer, page, with a key in place
                {
                    if (p.Length < 3 || !IsBuffer(p[0]) || m_charBuffers[p[0]] == null) return One(0x01);
                    if (command == 0xE3 && m_key == null) return One(0x2E);
                    int page = (p[1] << 8) | p[2];
                    if (page >= LibrarySize) return One(0x0B);
                    m_library[page] = m_charBuffers[p[0]];
                    return One(0x00);
                }
                case 0x07: // LoadTemplate: buffer, page
                {
                    if (p.Length < 3 || !IsBuffer(p[0])) return One(0x01);
                    int page = (p[1] << 8) | p[2];
                    if (page >= LibrarySize) return One(0x0B);
                    if (m_library[page] == null) return One(0x0C);
                    m_charBuffers[p[0]] = m_library[page];
                    return One(0x00);
                }
                case 0x08: // UploadTemplate: buffer
                    if (p.Length < 1 || !IsBuffer(p[0])) return One(0x01);
                    return m_charBuffers[p[0]] == null ? One(0x0D) : One(0x00, m_charBuffers[p[0]]);
                case 0x09: // DownloadTemplate: buffer, template bytes
                    if (p.Length < 2 || !IsBuffer(p[0])) return One(0x0E);
                    m_charBuffers[p[0]] = p.AsSpan(1).ToArray();
                    return One(0x00);
                case 0x0A: // UploadImage
                    return m_image.Length == 0 ? One(0x0F) : One(0x00, m_image);
                case 0x0B: // DownloadImage
                    if (p.Length == 0) return One(0x0E);
                    m_image = p;
                    return One(0x00);
                case 0x0C: // DeleteTemplate: page, count
                {
                    if (p.Length < 4) return One(0x01);
                    int page = (p[0] << 8) | p[1];
                    int count = (p[2] << 8) | p[3];
                    if (count == 0 || page + count > LibrarySize) return One(0x10);
                    Array.Clear(m_library, page, count);
                    return One(0x00);
                }
                case 0x0D: // ClearDatabase
                    Array.Clear(m_library, 0, LibrarySize);
                    return One(0x00);
                case 0x0E: // WriteRegister: register, value
                    if (p.Length < 2) return One(0x01);
                    if (p[0] == 4 && p[1] >= 1 && p[1] <= 12) m_baudMultiplier = p[1];
                    else if (p[0] == 5 && p[1] >= 1 && p[1] <= 5) m_securityLevel = p[1];
                    else if (p[0] == 6 && p[1] <= 3) m_packetSizeCode = p[1];
                    else return One(p[0] >= 4 && p[0] <= 6 ? (byte)0x1B : (byte)0x1A);
                    return One(0x00);
                case 0x0F: // ReadSystemParameters: 16 bytes
                    return One(0x00, Word(4), Word(32), Word(LibrarySize), Word(m_securityLevel),
                        new[] { (byte)(Address >> 24), (byte)(Address >> 16), (byte)(Address >> 8), (byte)Address },
                        Word(m_packetSizeCode), Word(m_baudMultiplier));
                case 0x12: // SetPassword
                    if (p.Length < 4) return One(0x01);
                    m_password = ReadUInt32(p);
                    return One(0x00);
                case 0x13: // VerifyPassword
                    if (p.Length < 4) return One(0x01);
                    return One(ReadUInt32(p) == m_password ? (byte)0x00 : (byte)0x13);
                case 0x14: // GetRandomCode
                    return One(0x00, RandomNumberGenerator.GetBytes(4));
                case 0x15: // SetDeviceAddress: this reply still comes from the old address
                    if (p.Length < 4) return One(0x01);
                    Address = ReadUInt32(p);
                    return One(0x00);
                case 0x16: // ReadInformationPage
                {
                    if (p.Length < 1 || p[0] != 0) return One(0x0B);
                    var page = new byte[32];
                    Encoding.ASCII.GetBytes("HB160 module stand-in").CopyTo(page, 0);
                    return One(0x00, page);
                }
                case 0x18: // WriteNotepad: page, 32 bytes
                    if (p.Length < 33) return One(0x01);
                    if (p[0] >= NotepadPageCount) return One(0x1C);
                    m_notepad[p[0]] = p.AsSpan(1, 32).ToArray();
                    return One(0x00);
                case 0x19: // ReadNotepad: page
                    if (p.Length < 1) return One(0x01);
                    return p[0] >= NotepadPageCount ? One(0x1C) : One(0x00, m_notepad[p[0]]);
                case 0x1D: // GetValidTemplateCount
                {
                    int count = 0;
                    foreach (byte[] template in m_library) if (template != null) count++;
                    return One(0x00, Word(count));
                }
                case 0x1F: // ReadIndexTable: one bit a page, page 0 in bit 0 of byte 0
                {
                    var table = new byte[32];
                    for (int page = 0; page < LibrarySize; page++)
                    {
                        if (m_library[page] != null) table[page / 8] |= (byte)(1 << (page % 8));
                    }
                    return One(0x00, table);
                }
                case 0x31: // AutoEnroll: page, count, parameter
                    return AutoEnroll(p);
                case 0x32: // AutoIdentify: level, start page, page count
                {
                    if (p.Length < 5) return One(0x01);
                    if (m_image.Length == 0) return One(0x02);
                    var found = Search(Feature(), p[0], (p[1] << 8) | p[2], (p[3] << 8) | p[4]);
                    return found == null
                        ? One(0x09)
                        : new[] { Payload(0x00, new byte[] { 0x01 }), Payload(0x00, new byte[] { 0x05 }, Word(found.Value.page), Word(found.Value.score)) };
                }
                case 0x34: // GetChipSerialNumber
                    return One(0x00, m_serialNumber);
                case 0x30: // Cancel
                case 0x33: // Sleep
                case 0x35: // Handshake
                case 0x36: // CheckSensor
                case 0x3C: // ControlLed
                    return One(0x00);
                case 0x3B: // ResetSettings
                    m_password = 0;
                    m_securityLevel = 3;
                    m_packetSizeCode = 2;
                    m_baudMultiplier = 6;
                    return One(0x00);
                case 0x3D: // GetImageInfo: image length, share of non-zero bytes in percent
                {
                    int inked = 0;
                    foreach (byte value in m_image) if (value != 0) inked++;
                    return m_image.Length == 0 ? One(0x02) : One(0x00, Word(m_image.Length), new[] { (byte)(inked * 100 / m_image.Length) });
                }
                case 0xE0: // GetKeyPair: a new key each time until it is locked
                    if (m_keyLocked) return One(0x32);
                    m_key = RandomNumberGenerator.GetBytes(32);
                    return One(0x00, m_key);
                case 0xE1: // LockKeyPair
                    if (m_key == null) return One(0x2E);
                    m_keyLocked = true;
                    return One(0x00);
                case 0xE2: // GetCiphertext: the parameters XOR the key
                    return m_key == null ? One(0x2E) : One(0x00, Encrypt(p));
                case 0xE4: // SecuritySearch: buffer 1 is searched, page and score come back encrypted
                {
                    if (m_key == null) return One(0x2E);
                    if (p.Length < 5) return One(0x01);
                    var found = Search(m_charBuffers[1], p[0], (p[1] << 8) | p[2], (p[3] << 8) | p[4]);
                    return found == null ? One(0x09) : One(0x00, Encrypt(Concat(Word(found.Value.page), Word(found.Value.score))));
                }
                default:
                    return One(0x01);
            }
        }

        // Each round reports capture (01) and feature (02) before the stored packet 06 F2.
        private IEnumerable<byte[]> AutoEnroll(byte[] p)
        {
            if (p.Length < 5) return One(0x01);
            int page = (p[0] << 8) | p[1];
            if (page >= LibrarySize) return One(0x0B);
            if (p[2] == 0) return One(0x25);
            if (m_image.Length == 0) return One(0x02);
            var replies = new List<byte[]>();
            for (byte round = 1; round <= p[2]; round++)
            {
                replies.Add(Payload(0x00, new byte[] { 0x01, round }));
                replies.Add(Payload(0x00, new byte[] { 0x02, round }));
            }

            m_library[page] = Feature();
            replies.Add(Payload(0x00, new byte[] { 0x06, 0xF2 }));
            return replies;
        }

        // Start page 0xFFFF searches the whole library; the best page at or over the threshold wins.
        private (int page, int score)? Search(byte[] feature, int level, int start, int count)
        {
            if (feature == null) return null;
            if (start == 0xFFFF)
            {
                start = 0;
                count = LibrarySize;
            }

            (int page, int score)? best = null;
            for (int page = start; page < Math.Min(LibrarySize, start + count); page++)
            {
                int score = Score(feature, m_library[page]);
                if (score >= 50 * Math.Max(1, level) && (best == null || score > best.Value.score)) best = (page, score);
            }

            return best;
        }

        private static IEnumerable<byte[]> Found((int page, int score)? found) =>
            found == null ? One(0x09) : One(0x00, Word(found.Value.page), Word(found.Value.score));

        private byte[] Feature() => SHA256.HashData(m_image);

        private byte[] Encrypt(byte[] data)
        {
            var result = new byte[data.Length];
            for (int index = 0; index < data.Length; index++) result[index] = (byte)(data[index] ^ m_key[index % m_key.Length]);
            return result;
        }

        private static int Score(byte[] first, byte[] second)
        {
            if (first == null || second == null) return 0;
            int score = 0;
            for (int index = 0; index < Math.Min(first.Length, second.Length); index++)
            {
                if (first[index] == second[index]) score += 10;
            }

            return score;
        }

        private static bool IsBuffer(byte bufferId) => bufferId == 1 || bufferId == 2;

        private static uint ReadUInt32(byte[] p) => (uint)((p[0] << 24) | (p[1] << 16) | (p[2] << 8) | p[3]);

        private static byte[] Word(int value) => new[] { (byte)(value >> 8), (byte)value };

        private static byte[] Concat(params byte[][] parts)
        {
            var result = new List<byte>();
            foreach (byte[] part in parts) result.AddRange(part);
            return result.ToArray();
        }

        private static byte[] Payload(byte code, params byte[][] parameters) => Concat(new[] { code }, Concat(parameters));

        private static IEnumerable<byte[]> One(byte code, params byte[][] parameters) => new[] { Payload(code, parameters) };

        private static byte[] Acknowledge(uint address, byte[] payload)
        {
            int length = payload.Length + 2;
            var packet = new byte[9 + length];
            packet[0] = 0xEF;
            packet[1] = 0x01;
            packet[2] = (byte)(address >> 24);
            packet[3] = (byte)(address >> 16);
            packet[4] = (byte)(address >> 8);
            packet[5] = (byte)address;
            packet[6] = 0x07;
            packet[7] = (byte)(length >> 8);
            packet[8] = (byte)length;
            payload.CopyTo(packet, 9);
            int checksum = Sum(packet, 6, length + 1);
            packet[packet.Length - 2] = (byte)(checksum >> 8);
            packet[packet.Length - 1] = (byte)checksum;
            return packet;
        }

        private static int Sum(byte[] data, int offset, int count)
        {
            int sum = 0;
            for (int index = offset; index < offset + count; index++) sum += data[index];
            return sum & 0xFFFF;
        }
    }
}
