/*
 * Builds write sequences from synthetic images with three writers and inspects the KWP2000 request
 * packets placed in each exchange storage. ExchangeProtocolWriter is checked for skipping the
 * program area on a Yes answer, for dropping all-0xFF blocks, and for the 16-bit CRC that ends
 * each block. EcuFlashProtocol is checked for its erase, block split, transfer end and CRC-32
 * verify requests. Me17SequenceWriter is checked for the erase and verify requests of each ECU
 * type. Private range checks are reached through reflection to show bad ranges are refused.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CarExchangeProtocol;
using CarExchangeStorageLib;
using EcuFlash;
using EcuProtocol;
using Xunit;

namespace ML2Mini.Tests
{
    public class WriterTests
    {
        /// <summary>
        /// Storage items hold requests as plain objects; the cast fails the test if a writer stores
        /// anything but a CoKWP2000Packet.
        /// </summary>
        static CoKWP2000Packet Request(IExchangeStorage storage, uint index)
        {
            return (CoKWP2000Packet)storage.get_Items(index).Request;
        }

        static byte[] Image(int length)
        {
            // Byte i is i*7 + i/256 cut to a byte, so the pattern shifts every 256 bytes. For
            // example, i=257 gives 1799+1=1800, stored as 8.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        }

        // CRC-32 as the verify requests carry it: most significant byte first.
        static byte[] Crc32Bytes(byte[] image, uint offset, uint length)
        {
            uint crc = EcuFlashProtocol.ComputeCrc32(image, offset, length);
            return new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
        }

        [Theory]
        [InlineData("No", 2)]
        [InlineData("Yes", 1)]
        public void ExchangeProtocolWriterSkipsTheProgramAreaOnYesAndBlankBlocks(string answer, int storages)
        {
            // All bytes are 0xFF except one in each area, so exactly one block of each survives
            // the blank-block filter: offset 0x10030 in the program area and 0x8000 in the data
            // area.
            byte[] image = Enumerable.Repeat((byte)0xFF, 0x40000).ToArray();
            image[0x10030] = 0x12;
            image[0x8000] = 0x34;
            List<IExchangeStorage> sequence = new List<IExchangeStorage>();

            // The writer asks a question in a message box: No keeps the program area, giving two
            // storages, and Yes skips it, giving one.
            Ui.Answer(answer);
            Assert.True(new ExchangeProtocolWriter().GenerateWriteSequence(ref sequence, image, null));

            Assert.Equal(storages, sequence.Count);
            if (storages == 2)
            {
                // The program area: its erase, then the one block that is not all 0xFF.
                IExchangeStorage program = sequence[0];
                Assert.Equal(2u, program.count);
                Assert.Equal(new byte[] { 0x82 }, Request(program, 0).data);
                Assert.Equal(0x71, ((CoKWP2000Packet)program.get_Items(0).Response).SID);
                byte[] block = Request(program, 1).data;
                Assert.Equal(0x34, Request(program, 1).SID);
                // The block header is the program marker 0x82, the address 0x010030 high byte
                // first, then the payload length 48.
                Assert.Equal(new byte[] { 0x82, 0x01, 0x00, 0x30, 48 }, block.Take(5));
                Assert.Equal(image.Skip(0x10030).Take(48), block.Skip(5).Take(48));
                // The last two bytes are a reflected CRC-16 (polynomial 0x8408, start 0xFFFF,
                // final XOR 0xFFFF), taken over SID 0x34 followed by the 53 header and payload
                // bytes and stored low byte first.
                ushort crc = 0xFFFF;
                foreach (byte b in new byte[] { 0x34 }.Concat(block.Take(53)))
                {
                    crc ^= b;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
                    }
                }
                crc ^= 0xFFFF;
                Assert.Equal(new[] { (byte)crc, (byte)(crc >> 8) }, block.Skip(53));
            }
            // The data area: erase, one block, two confirmations, the config block.
            IExchangeStorage data = sequence[storages - 1];
            // The SIDs are read from all count items, so any extra or missing request in the data
            // storage breaks this match.
            Assert.Equal(new byte[] { 0x31, 0x34, 0x31, 0x31, 0x34 }, Enumerable.Range(0, (int)data.count).Select(i => Request(data, (uint)i).SID));
            Assert.Equal(new byte[] { 0x81 }, Request(data, 0).data);
            Assert.Equal(new byte[] { 0x81, 0x00, 0x80, 0x00, 48 }, Request(data, 1).data.Take(5));
            Assert.Equal(new byte[] { 0x83, 0x00, 0x00, 0x00, 48 }, Request(data, 4).data.Take(5));
        }

        [Fact]
        public void EcuFlashProtocolErasesWritesAndVerifiesBothRanges()
        {
            // 851968 is 0xD0000. Item 0 erases 0 through 0x0CFFFF, and the two written ranges are
            // 0 to 0x7FFF and 0x18000 for 0xB8000 bytes.
            byte[] image = Image(851968);
            List<IExchangeStorage> sequence = new List<IExchangeStorage>();

            Assert.True(new EcuFlashProtocol().GenerateWriteSequence(ref sequence, image, null));

            IExchangeStorage storage = Assert.Single(sequence);
            Assert.Equal(new byte[] { 2, 0, 0, 0, 0x0C, 0xFF, 0xFF }, Request(storage, 0).data);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x00, 0x80, 0x00 }, Request(storage, 2).data);
            // 32768 bytes make 136 blocks of 240 and one of 128.
            Assert.Equal(image.Skip(32640).Take(128), Request(storage, 139).data);
            // Items 3 to 139 hold the 137 blocks, so item 140 is the SID 55 that ends the first
            // transfer.
            Assert.Equal(55, Request(storage, 140).SID);
            // The first verify carries end address 0x7FFF and the CRC-32 of those 32768 bytes.
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0x7F, 0xFF }.Concat(Crc32Bytes(image, 0, 32768)), Request(storage, 141).data);
            // Item 143 starts the second range: address 0x018000 (98304), a zero byte, then length
            // 0x0B8000, which together end exactly at 0xD0000.
            Assert.Equal(new byte[] { 0x01, 0x80, 0x00, 0, 0x0B, 0x80, 0x00 }, Request(storage, 143).data);
            // 0xCBF43926 is the well-known CRC-32 check value for the ASCII digits 1 to 9.
            Assert.Equal(0xCBF43926u, EcuFlashProtocol.ComputeCrc32(Encoding.ASCII.GetBytes("123456789"), 0, 9));
        }

        /// <summary>
        /// Each row gives an ECU type, its expected storage count and its region start addresses in
        /// the order their erase requests appear.
        /// </summary>
        [Theory]
        [InlineData(ECUType.ME17_9_7_VAZ, 1, new uint[] { 0xA0000000, 0xA0040000, 0xA0020000 })]
        [InlineData(ECUType.ME17_9_7_UAZ_M_E3, 1, new uint[] { 0xA0000000, 0xA0040000, 0xA0020000 })]
        [InlineData(ECUType.ME17_9_7_UAZ_ME_E3, 1, new uint[] { 0xA0008000, 0xA0040000, 0xA0000000, 0xA0020000 })]
        [InlineData(ECUType.ME17_9_7_UAZ_M_ME_E4, 4, new uint[] { 0xA0008000, 0xA0000000, 0xA0040000, 0xA0020000 })]
        public void Me17SequenceWriterWritesAndVerifiesEachRegionOfItsType(ECUType ecuType, int storages, uint[] regions)
        {
            // 1 MiB reaches offset 0xFFFFF, past every listed region start minus 0xA0000000.
            byte[] image = Image(1048576);
            List<IExchangeStorage> sequence = new List<IExchangeStorage>();

            Assert.True(new Me17SequenceWriter { ecuType = ecuType }.GenerateWriteSequence(ref sequence, image, null));

            Assert.Equal(storages, sequence.Count);
            List<CoKWP2000Packet> requests = sequence.SelectMany(s => Enumerable.Range(0, (int)s.count).Select(i => Request(s, (uint)i))).ToList();
            // An erase is SID 49 with first byte 2. Bytes 1 to 3 hold the address's low 24 bits,
            // so 0xA0040000 appears as 04 00 00.
            List<byte[]> erases = requests.Where(r => r.SID == 49 && r.data[0] == 2).Select(r => r.data).ToList();
            Assert.Equal(regions.Select(a => new[] { (byte)(a >> 16), (byte)(a >> 8), (byte)a }), erases.Select(d => d.Skip(1).Take(3)));
            // Each region is verified with the CRC-32 of its image bytes, found at address − 0xA0000000.
            List<byte[]> verifies = requests.Where(r => r.SID == 49 && r.data[0] == 1).Select(r => r.data).ToList();
            Assert.Equal(regions.Length, verifies.Count);
            // The verify's end address sits in bytes 4 to 6 with 0xA0000000 added back. The CRC
            // then covers image offsets from the region start minus 0xA0000000 through that end,
            // inclusive.
            uint end = (uint)(verifies[0][4] << 16 | verifies[0][5] << 8 | verifies[0][6]) | 0xA0000000;
            Assert.Equal(Crc32Bytes(image, regions[0] - 0xA0000000, end - regions[0] + 1), verifies[0].Skip(7));
        }

        [Fact]
        public void Me17SequenceWriterRefusesAnUnknownTypeAndANullList()
        {
            List<IExchangeStorage> sequence = new List<IExchangeStorage>();
            // 9 is a value outside the types in the theory above; the writer returns false and
            // adds no storage.
            Assert.False(new Me17SequenceWriter { ecuType = (ECUType)9 }.GenerateWriteSequence(ref sequence, new byte[0], null));
            Assert.Empty(sequence);
            sequence = null;
            // A null list is refused even with the default ecuType.
            Assert.False(new Me17SequenceWriter().GenerateWriteSequence(ref sequence, new byte[0], null));
        }

        [Fact]
        public void RangeChecksRefuseABadRange()
        {
            ExchangeProtocolWriter exchange = new ExchangeProtocolWriter();
            // From 0x8000 the data channel accepts an end of 0xFFEF but refuses 0xFFFF.
            Assert.True((bool)Ui.CallPrivate(exchange, "IsValidRange", ExchangeProtocolWriter.ExchangeChannel.Data, 0x8000u, 0xFFEFu));
            Assert.False((bool)Ui.CallPrivate(exchange, "IsValidRange", ExchangeProtocolWriter.ExchangeChannel.Data, 0x8000u, 0xFFFFu));
            Assert.False((bool)Ui.CallPrivate(exchange, "IsValidRange", ExchangeProtocolWriter.ExchangeChannel.Config, 0x10u, 0x3Fu));
            Assert.False((bool)Ui.CallPrivate(exchange, "IsValidRange", ExchangeProtocolWriter.ExchangeChannel.Program, 0x3FFFFu, 0x10000u));

            EcuFlashProtocol flash = new EcuFlashProtocol();
            // Both ranges reach past what the write above uses: 40000 is beyond 0x7FFF, and 851968
            // is 0xD0000, one past the image's last byte.
            Assert.False((bool)Ui.CallPrivate(flash, "IsValidRange", 0u, 40000u));
            Assert.False((bool)Ui.CallPrivate(flash, "IsValidRange", 98304u, 851968u));
            Assert.False((bool)Ui.CallPrivate(flash, "WriteRange", new CoExchangeStorageClass(), 0u, 255u, new byte[256], 0u, 255u));

            Me17SequenceWriter me17 = new Me17SequenceWriter();
            // A start just below 0xA0000000 and an end of 0xA1000000 are each refused.
            Assert.False((bool)Ui.CallPrivate(me17, "IsAddressRangeAllowed", 0x9FFFFFFFu, 0xA0000010u));
            Assert.False((bool)Ui.CallPrivate(me17, "IsAddressRangeAllowed", 0xA0000000u, 0xA1000000u));
            // The end address 0xA0000000 lies before the start 0xA0000010, and verifying this
            // reversed region fails.
            Assert.False((bool)Ui.CallPrivate(me17, "VerifyRegion", new CoExchangeStorageClass(), 0xA0000010u, 0xA0000000u, new byte[16], 0u, false, 3000d));
        }
    }
}
