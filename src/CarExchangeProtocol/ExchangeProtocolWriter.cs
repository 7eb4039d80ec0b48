/*
 * Builds the queued request sequence for writing an image: a data area is always queued, and a
 * program area is queued before it unless the user answers Yes to a prompt. Each area gets its own
 * storage object, appended to the caller's list and filled through the transport. Each area starts
 * with an erase request, then the image split into 48-byte blocks, each block carrying a 3-byte
 * address, a length and a CRC. The data area adds a confirmation pair and a zero-filled config
 * block. Several steps attach script events to whatever item is last in the storage right after
 * adding it, so the order of additions matters.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;

using CarAPILib;
using CarExchangeStorageLib;
using ML2Mini.Properties;
using System.Diagnostics;
using ML2Mini;


namespace CarExchangeProtocol
{
    class ExchangeProtocolWriter : ECUHelper
    {
        /// <summary>
        /// The values 129, 130 and 131 are sent as the first byte of erase, write and config
        /// requests, and decide which address range IsValidRange accepts.
        /// </summary>
        internal enum ExchangeChannel
        {
            Data = 129,
            Program = 130,
            Config = 131
        }

        private ExchangeTransport transport = new ExchangeTransport();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            return Resources.Ig0nUCiWn();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> exchanges, byte[] data, 
            object variables)
        {
            // A null list is rejected before the prompt is shown, so nothing is queued.
            if (exchanges == null)
            {
                return false;
            }
            DialogResult answer = MessageBox.Show(StringLookup.GetString(2836), StringLookup.GetString(2894), MessageBoxButtons.YesNo);

            // Any answer other than Yes queues the program area before the data area; Yes queues
            // only the data area.
            if (DialogResult.Yes != answer)  
            {
                if (!AppendProgramArea(ref exchanges, data, variables))
                {
                    return false;
                }
            }
            
            // The data area is queued in both cases, after the program area when that was added.
            return AppendDataArea(ref exchanges, data, variables);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool AppendProgramArea(ref List<IExchangeStorage> exchanges, byte[] data, object variables)
        {
            // The storage is added to the list before anything is queued, so it stays in the
            // caller's list even when a later step fails.
            IExchangeStorage storage = new CoExchangeStorageClass();
            exchanges.Add(storage);
            if (!EraseArea(storage, ExchangeChannel.Program, 15000))
            {
                return false;
            }
            // The source offset equals the start address, so the image is indexed by absolute
            // address and must hold at least 0x40000 bytes; the 0x30000-byte range gives 4096
            // blocks of 48.
            return WriteRange(storage, ExchangeChannel.Program, 0x00010000, 0x0003FFFF, data, 0x00010000, 48, false);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool AppendDataArea(ref List<IExchangeStorage> exchanges, byte[] data, object variables)
        {
            IExchangeStorage storage = new CoExchangeStorageClass();
            exchanges.Add(storage);
            if (!EraseArea(storage, ExchangeChannel.Data, 15000))
            {
                return false;
            }

            // 0x8000 through 0xFFEF is 32752 bytes: 682 full 48-byte blocks, then a final 16-byte
            // block at 0xFFE0.
            if (!WriteRange(storage, ExchangeChannel.Data, 0x00008000, 0x0000FFEF, data, 0x00008000, 48, false))
            {
                return false;
            }

            // Confirmation and the config block go into the same storage, after the data blocks.
            if (!ConfirmWrite(storage))
            {
                return false;
            }
            return WriteConfigBlock(storage);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool EraseArea(IExchangeStorage storage, ExchangeChannel channel, double timeout)
        {
            // The area's erase: one request carrying the channel byte, answered with the same byte,
            // whose script event waits up to timeout.
            if (!transport.AddExchange(storage, 0x31, new byte[] { (byte)channel }, new byte[] { (byte)channel }, true))
            {
                return false;
            }
            // The last item in storage is taken as the erase exchange just queued, so nothing can
            // be added between these two calls.
            IScriptableExchangeData item = (IScriptableExchangeData)storage.get_Items(storage.count - 1u);
            // The timeout is joined into the script text as a number, so 15000 becomes part of the
            // string.
            item.SetScriptEventByName(StringLookup.GetString(2918), StringLookup.GetString(2946) + timeout + StringLookup.GetString(3040));
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool WriteRange(IExchangeStorage storage, ExchangeChannel channel, uint startAddress, uint endAddress, byte[] source, uint sourceOffset, uint blockSize, bool checkAnswer)
        {
            uint length, position, chunk;
            uint index;
            byte[] request;
            UInt16 crc;
            bool hasData;
            length = endAddress - startAddress + 1;
            // Each channel accepts only its own fixed range, and only 48-byte blocks are accepted.
            if (!IsValidRange(channel, startAddress, endAddress))
            {
                return false;
            }
            if (48 != blockSize)
            {
                return false;
            }
            position = 0;
            while (position < length)
            {
                // The last chunk may be short: the remaining length is used when it is under 48.
                chunk = length - position;
                if (chunk > blockSize) 
                {
                    chunk = blockSize;
                }
                hasData = false;
                index = 0;
                // A block made only of 0xFF bytes is skipped, so no request is queued for it and
                // the queued addresses can jump.
                while (index < chunk)
                {
                    if (source[sourceOffset + position + index] != 0xFF)
                    {
                        hasData = true;
                        break;
                    }
                    index++;
                }
                if (hasData)
                {
                    uint address = startAddress + position;
                    // Layout: channel, three address bytes from GetByte indices 2, 1, 0, chunk
                    // length, chunk data, then two CRC bytes, which gives 7 bytes around the data.
                    request = new byte[7 + chunk];
                    request[0] = (byte)channel;
                    request[1] = GetByte(address, 2);
                    request[2] = GetByte(address, 1);
                    request[3] = GetByte(address, 0);
                    // chunk is at most 48, so it fits in one byte.
                    request[4] = (byte)chunk;
                    Array.Copy(source, position + sourceOffset, request, 5, chunk);
                    // The CRC first covers the service byte 0x34 with no final XOR. It then
                    // continues over every request byte except the two CRC slots and applies a
                    // final XOR of 0xFFFF.
                    crc = ComputeCrc(0xFFFF, new byte[] { 0x34 }, 1, 0);
                    crc = ComputeCrc(crc, request, request.Length - 2, 0xFFFF);
                    request[request.Length - 2] = GetByte(crc, 0);
                    request[request.Length - 1] = GetByte(crc, 1);
                    // Each block expects the single answer byte 0x02; checkAnswer is passed
                    // through unchanged.
                    if (!transport.AddExchange(storage, 0x34, request, new byte[] { 0x02 }, checkAnswer))
                    {
                        return false;
                    }
                }
                position += chunk;
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ConfirmWrite(IExchangeStorage storage)
        {
            // Both requests carry the Program channel byte, followed by 0x00 and then 0x01. The
            // first expects the channel byte plus 0x01 as its answer.
            if (!transport.AddExchange(storage, 0x31, new byte[] { (byte)ExchangeChannel.Program, 0x00 }, new byte[] { (byte)ExchangeChannel.Program, 0x01 }, false))
            {
                return false;
            }
            if (!transport.AddExchange(storage, 0x31, new byte[] { (byte)ExchangeChannel.Program, 0x01 }, new byte[0], true))
            {
                return false;
            }
            // The script event goes on the second confirmation request, the last one queued.
            IScriptableExchangeData item = (IScriptableExchangeData)storage.get_Items(storage.count - 1u);
            item.SetScriptEventByName(StringLookup.GetString(3282), StringLookup.GetString(6230));
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool WriteConfigBlock(IExchangeStorage storage)
        {
            byte[] block;
            IScriptableExchangeData item;
            // A new array is all zero, so its single block is not all 0xFF and WriteRange always
            // queues exactly one request, the item the scripts below attach to.
            block = new byte[48];
            // checkAnswer is true here, unlike for the program and data blocks.
            if (!WriteRange(storage, ExchangeChannel.Config, 0x00000000, 0x0000002F, block, 0x00000000, 48, true))
            {
                return false;
            }
            item = (IScriptableExchangeData)storage.get_Items(storage.count - 1u);
            item.SetScriptEventByName(StringLookup.GetString(2918), StringLookup.GetString(6280));
            // Two event names receive the same script text.
            item.SetScriptEventByName(StringLookup.GetString(3282), StringLookup.GetString(6336));
            item.SetScriptEventByName(StringLookup.GetString(3046), StringLookup.GetString(6336));
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsValidRange(ExchangeChannel channel, uint startAddress, uint endAddress)
        {
            bool valid = false;
            // A reversed range is rejected before any channel check.
            if (startAddress > endAddress)
            {
                return valid;
            }
            // A channel value outside these three cases leaves valid false.
            switch (channel)
            {
                case ExchangeChannel.Program:
                    if (0x00010000 != startAddress)
                    {
                        break;
                    }
                    if (0x0003FFFF != endAddress)
                    {
                        break;
                    }
                    valid = true;
                    break;
                case ExchangeChannel.Data:
                    if (0x00008000 != startAddress)
                    {
                        break;
                    }
                    if (0x0000FFEF != endAddress)
                    {
                        break;
                    }
                    valid = true;
                    break;
                // For Config only the start is checked, so any end address is accepted.
                case ExchangeChannel.Config:
                    if (startAddress != 0x00000000)
                    {
                        break;
                    }
                    valid = true;
                    break;
            }
            if (!valid)
            {
                Trace.WriteLine(StringLookup.GetString(3150));
            }
            return valid;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private UInt16 ComputeCrc(UInt16 initial, byte[] bytes, int count, UInt16 finalXor)
        {
            UInt16 crc = 0;
            int byteIndex;
            Byte current;
            int bit;
            // Asking for more bytes than the array holds throws instead of reading past the end.
            if (bytes.Length < count)
            {
                throw new Exception(StringLookup.GetString(6384));
            }
            crc = initial;
            // This is a bit-serial reflected CRC-16 with polynomial 0x8408, which is 0x1021
            // bit-reversed. Each byte is consumed least significant bit first. The register shifts
            // right and XORs the polynomial whenever the low bits of crc and the data differ.
            for (byteIndex = 0; byteIndex < count; byteIndex++)
            {
                current = bytes[byteIndex];
                for (bit = 0; bit < 8; bit++)
                {
                    if (((crc ^ current) & 0x01) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0x8408;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                    current >>= 1;
                }
            }
            // With initial 0xFFFF and final XOR 0xFFFF this is the CRC-16/X-25 form. WriteRange
            // splits it into two calls by passing the first result, taken with no final XOR, as
            // the next initial value.
            return (UInt16)(crc ^ finalXor);
        }
    }
}
