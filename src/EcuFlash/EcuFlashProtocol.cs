/*
 * Builds a scripted exchange list that erases one flash area, writes an image into it in blocks
 * and checks each written block by CRC. GenerateWriteSequence sets the order: one erase over
 * 0..851967, then a write and verify of 0..32767, then a write and verify of 98304..851967,
 * leaving 32768..98303 unwritten. Each helper checks its range, adds exchanges to the same storage
 * through the shared transport, and attaches script events to the last exchange it added. A failed
 * step returns false at once, and the exchanges added before it stay in the storage.
 */
#pragma warning disable 1591

namespace EcuFlash
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using CarExchangeProtocol;
    using CarExchangeStorageLib; //Used for IExchangeStorage
    using ML2Mini.Properties;

    #endregion

    class EcuFlashProtocol : ML2Mini.ECUHelper
    {
        ExchangeTransport transport = new ExchangeTransport();

        #region methods
        public override string GetProtocolData()
        {
            return ML2Mini.Properties.Resources.Sm4JL2H9y;
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] data, object unused)
        {
            IExchangeStorage storage;
            if (sequence == null) return false;
            sequence.Add(new CoExchangeStorageClass());
            // Exchanges go to the first list element, which is the newly added storage only when
            // the list arrived empty.
            storage = sequence[0];
            // The image must hold at least 851968 bytes, because both writes and both CRCs index
            // it by the same addresses as the flash.
            if (!this.EraseRange(storage, 0, 851967, 15000d)) { return false; }
            if (!this.WriteRange(storage, 0, 32767, data, 0, 240)) { return false; }
            if (!this.VerifyRange(storage, 0, 32767, data, 0)) { return false; }
            if (!this.WriteRange(storage, 98304, 851967, data, 98304, 240)) { return false; }
            if (!this.VerifyRange(storage, 98304, 851967, data, 98304)) { return false; }
            return true;
        }

        private bool EraseRange(IExchangeStorage parent, uint from, uint to, double timeoutMS)
        {
            if (!this.IsValidRange(from, to)) { return false; }
            if (!this.transport.AddExchange(parent, 49, new byte[] { 2, GetByte(from, 2), GetByte(from, 1), GetByte(from, 0), GetByte(to, 2), GetByte(to, 1), GetByte(to, 0) }, new byte[] { 2 }, true)) { return false; }
            // The item at count - 1 is the exchange just appended, so the script event attaches to
            // it; timeoutMS is joined in as text, so 15000 appears as 15000.
            IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)parent.get_Items(parent.count - 1);
            scriptableExchangeData.SetScriptEventByName(StringLookup.GetString(2918), StringLookup.GetString(2946) + timeoutMS + StringLookup.GetString(3040));
            if (!this.transport.AddExchange(parent, 51, new byte[] { 2 }, new byte[] { 2 }, true)) { return false; }
            scriptableExchangeData = (IScriptableExchangeData)parent.get_Items(parent.count - 1);
            scriptableExchangeData.SetScriptEventByName(StringLookup.GetString(3046), StringLookup.GetString(3074));
            return true;
        }

        private bool WriteRange(IExchangeStorage parent, uint from, uint to, byte[] data, uint dataFrom, uint blockSize)
        {
            // Length is used only after the range check passes, so a reversed range that would
            // wrap around is rejected before the loop.
            uint length = to - from + 1U;
            if (!this.IsValidRange(from, to)) { return false; }
            // Block sizes from 1 to 254 are accepted.
            if (blockSize == 0U || 254U < blockSize)
            {
                return false;
            }
            if (!this.transport.AddExchange(parent, 52, new byte[]
      {
        GetByte(from, 2),
        GetByte(from, 1),
        GetByte(from, 0),
        0,
        GetByte(length, 2),
        GetByte(length, 1),
        GetByte(length, 0)
      }, new byte[] { 254 }, false)) { return false; }
            int index = 0;
            // For 0..32767 with 240-byte blocks, 136 full chunks cover 32640 bytes and a last
            // chunk carries the remaining 128.
            while (index < length)
            {
                uint chunkSize = Math.Min(blockSize, length - (uint)index);
                byte[] chunk = new byte[chunkSize];
                // Throws if data is shorter than dataFrom + length.
                Array.Copy(data, index + dataFrom, chunk, 0L, chunkSize);
                if (!this.transport.AddExchange(parent, 54, chunk, new byte[0], false)) { return false; }
                index += (int)chunkSize;
            }
            if (!this.transport.AddExchange(parent, 55, new byte[0], new byte[0], false)) { return false; }
            return true;
        }

        private bool VerifyRange(IExchangeStorage parent, uint from, uint to, byte[] fileData, uint dataStart)
        {
            if (!this.IsValidRange(from, to)) { return false; }
            // The CRC covers the same bytes the write sent, read from the image starting at
            // dataStart.
            uint crc = ComputeCrc32(fileData, dataStart, to - from + 1U);
            if (!this.transport.AddExchange(parent, 49, new byte[] { 1, GetByte(from, 2), GetByte(from, 1), GetByte(from, 0), GetByte(to, 2), GetByte(to, 1), GetByte(to, 0), GetByte(crc, 3), GetByte(crc, 2), GetByte(crc, 1), GetByte(crc, 0) }, new byte[] { 1 }, false)) { return false; }
            if (!this.transport.AddExchange(parent, 51, new byte[] { 1 }, new byte[] { 1 }, true)) { return false; }
            IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)parent.get_Items(parent.count - 1);
            scriptableExchangeData.SetScriptEventByName(StringLookup.GetString(3046), StringLookup.GetString(3074));
            return true;
        }

        private bool IsValidRange(uint from, uint to)
        {
            // Only the two endpoints are tested, so 0..851967 passes even though it spans the
            // 32768..98303 gap.
            if (from <= to && to <= 851967U && (from < 32768U || 98304U <= from) && (to < 32768U || 98304U <= to))
            {
                return true;
            }
            LogTrace(StringLookup.GetString(3150));
            return false;
        }

        public static uint ComputeCrc32(object data, uint start, uint length)
        {
            // Throws when the requested span runs past the end of the array.
            if (((Array)data).Length < start + length)
                throw new Exception(StringLookup.GetString(3184));
            // The table is rebuilt on every call from the reflected CRC-32 polynomial 0xEDB88320.
            uint[] table = new uint[256];
            for (uint entry = 0; entry < 256U; ++entry)
            {
                uint value = entry;
                for (byte bit = 8; bit > 0; --bit)
                    value = (value & 1U) != 1U ? value >> 1 : value >> 1 ^ 3988292384U;
                table[entry] = value;
            }
            // Starting from all ones and inverting at the end gives standard CRC-32, so ASCII
            // 123456789 yields 0xCBF43926.
            uint crc = uint.MaxValue;
            for (uint index = 0; index < length; ++index)
                crc = crc >> 8 ^ table[((byte[])data)[start + index] ^ crc & byte.MaxValue];
            return ~crc;
        }

        private static void LogTrace(string message)
        {
            Trace.WriteLine(message);
        }
        #endregion
    }
}
