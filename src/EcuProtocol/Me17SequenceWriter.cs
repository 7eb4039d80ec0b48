/*
 * Builds flash-write sequences for four ME17.9.7 ECU variants by adding exchanges to exchange
 * storages. GenerateWriteSequence picks a per-variant routine from ecuType, and each routine runs
 * WriteRegion over a fixed list of address ranges, each paired with an offset into the data array.
 * WriteRegion chains EraseRegion, TransferData and, when asked, VerifyRegion, and each of these
 * first checks its range with IsAddressRangeAllowed. Every request goes through AddExchange to the
 * one shared ExchangeTransport. A false result at any step stops the sequence and leaves whatever
 * was already added in the storage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CarExchangeProtocol;
using ML2Mini;
using ML2Mini.Properties;
using CarExchangeStorageLib;

namespace EcuProtocol
{
    internal partial class Me17SequenceWriter : ECUHelper
    {
        /// <summary>
        /// Created once per writer and used by every AddExchange call in this class.
        /// </summary>
        private readonly ExchangeTransport transport = new ExchangeTransport();

        public override string GetProtocolData() => Resources.FP6lm4GIl();

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> storages, byte[] data, object file)
        {
            // A null list returns false before ecuType is consulted; otherwise the chosen routine
            // appends new storages to the list.
            if (storages == null)
            {
                return false;
            }

            // Only these four variants have a sequence; any other ecuType returns false and adds
            // no storage.
            switch (ecuType)
            {
                case ECUType.ME17_9_7_VAZ:
                    return GenerateVazSequence(ref storages, data);
                case ECUType.ME17_9_7_UAZ_M_E3:
                    return GenerateUazM_E3Sequence(ref storages, data);
                case ECUType.ME17_9_7_UAZ_ME_E3:
                    return GenerateUazME_E3Sequence(ref storages, data);
                case ECUType.ME17_9_7_UAZ_M_ME_E4:
                    return GenerateUazM_ME_E4Sequence(ref storages, data);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Three regions in this order: 32768 bytes (2684387327 - 2684354560 + 1) from offset 0,
        /// 786432 bytes from offset 262144, then 131072 bytes from offset 131072. The data array
        /// therefore needs at least 1048576 bytes (262144 + 786432). Erase and write ends match,
        /// and the check request is not scriptable.
        /// </summary>
        private bool GenerateVazSequence(ref List<IExchangeStorage> storages, byte[] data)
        {
            storages.Add(new CoExchangeStorageClass());
            // The exchanges go to the first storage in the list, which is the one just added only
            // when the caller passed an empty list.
            IExchangeStorage exch = storages[0];

            if (!WriteRegion(exch, data, 2684354560u, 2684387327u, 2684387327u, data, 0u, 240u, true, false, 15000d, 15000d))
            {
                return false;
            }

            if (!WriteRegion(exch, data, 2684616704u, 2685403135u, 2685403135u, data, 262144u, 240u, true, false, 15000d, 15000d))
            {
                return false;
            }

            if (!WriteRegion(exch, data, 2684485632u, 2684616703u, 2684616703u, data, 131072u, 240u, true, false, 15000d, 15000d))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the same three regions, in the same order and with the same settings, as
        /// GenerateVazSequence.
        /// </summary>
        private bool GenerateUazM_E3Sequence(ref List<IExchangeStorage> storages, byte[] data)
        {
            storages.Add(new CoExchangeStorageClass());
            IExchangeStorage exch = storages[0];

            if (!WriteRegion(exch, data, 2684354560u, 2684387327u, 2684387327u, data, 0u, 240u, true, false, 15000d, 15000d))
            {
                return false;
            }

            if (!WriteRegion(exch, data, 2684616704u, 2685403135u, 2685403135u, data, 262144u, 240u, true, false, 15000d, 15000d))
            {
                return false;
            }

            if (!WriteRegion(exch, data, 2684485632u, 2684616703u, 2684616703u, data, 131072u, 240u, true, false, 15000d, 15000d))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// An extra region comes first. It erases 2684387328..2684436479 (49152 bytes) but writes
        /// and verifies only up to 2684432383, which is 45056 bytes from offset 32768, so its last
        /// 4096 bytes are erased and never written. verifyOption is true for all four regions here.
        /// </summary>
        private bool GenerateUazME_E3Sequence(ref List<IExchangeStorage> storages, byte[] data)
        {
            storages.Add(new CoExchangeStorageClass());
            IExchangeStorage exch = storages[0];

            if (!WriteRegion(exch, data, 2684387328u, 2684436479u, 2684432383u, data, 32768u, 240u, true, true, 15000d, 15000d))
            {
                return false;
            }

            if (!WriteRegion(exch, data, 2684616704u, 2685403135u, 2685403135u, data, 262144u, 240u, true, true, 15000d, 15000d))
            {
                return false;
            }

            if (!WriteRegion(exch, data, 2684354560u, 2684387327u, 2684387327u, data, 0u, 240u, true, true, 15000d, 15000d))
            {
                return false;
            }

            if (!WriteRegion(exch, data, 2684485632u, 2684616703u, 2684616703u, data, 131072u, 240u, true, true, 15000d, 15000d))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each region gets its own new storage, and the verify closing request waits 3000 instead
        /// of 15000. Indices 0 to 3 refer to these new storages only if the list started empty.
        /// </summary>
        private bool GenerateUazM_ME_E4Sequence(ref List<IExchangeStorage> storages, byte[] data)
        {
            storages.Add(new CoExchangeStorageClass());
            if (!WriteRegion(storages[0], data, 2684387328u, 2684436479u, 2684436479u, data, 32768u, 240u, true, false, 15000d, 3000d))
            {
                return false;
            }

            storages.Add(new CoExchangeStorageClass());
            if (!WriteRegion(storages[1], data, 2684354560u, 2684387327u, 2684387327u, data, 0u, 240u, true, false, 15000d, 3000d))
            {
                return false;
            }

            storages.Add(new CoExchangeStorageClass());
            if (!WriteRegion(storages[2], data, 2684616704u, 2685403135u, 2685403135u, data, 262144u, 240u, true, false, 15000d, 3000d))
            {
                return false;
            }

            storages.Add(new CoExchangeStorageClass());
            if (!WriteRegion(storages[3], data, 2684485632u, 2684616703u, 2684616703u, data, 131072u, 240u, true, false, 15000d, 3000d))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Erase must come before transfer, and the CRC check must come after it so that it covers
        /// the new contents. When eraseEndAddress exceeds writeEndAddress, the tail is erased but
        /// neither written nor checked.
        /// </summary>
        private bool WriteRegion(IExchangeStorage storage, byte[] data, uint startAddress, uint eraseEndAddress, uint writeEndAddress, byte[] image, uint offset, uint blockSize, bool verify, bool verifyOption, double eraseTimeout, double verifyTimeout)
        {
            if (!EraseRegion(storage, startAddress, eraseEndAddress, eraseTimeout))
            {
                return false;
            }

            if (!TransferData(storage, startAddress, writeEndAddress, data, offset, blockSize))
            {
                return false;
            }

            // With verify false, the region is finished once the transfer's closing request has
            // been added.
            if (!verify)
            {
                return true;
            }

            return VerifyRegion(storage, startAddress, writeEndAddress, data, offset, verifyOption, verifyTimeout);
        }

        /// <summary>
        /// Adds a sid 49 request with byte 2 and both addresses, expecting a reply of 2, then a sid
        /// 51 request with byte 2. Both requests are added as scriptable.
        /// </summary>
        private bool EraseRegion(IExchangeStorage storage, uint startAddress, uint endAddress, double timeout)
        {
            if (!IsAddressRangeAllowed(startAddress, endAddress))
            {
                return false;
            }

            // Each address is sent as three bytes taken with GetByte indexes 2, 1 and 0, in that
            // order.
            if (!AddExchange(storage, 49, new byte[]
            {
                2,
                GetByte(startAddress, 2),
                GetByte(startAddress, 1),
                GetByte(startAddress, 0),
                GetByte(endAddress, 2),
                GetByte(endAddress, 1),
                GetByte(endAddress, 0)
            }, new byte[]
            {
                2
            }, true))
            {
                return false;
            }

            // The request just added is the last item, at count - 1. The cast throws
            // InvalidCastException if the item is not IScriptableExchangeData. The timeout is
            // spliced into the script text between two looked-up strings.
            var item = (IScriptableExchangeData)storage.get_Items(storage.count - 1u);
            item.SetScriptEventByName(StringLookup.GetString(2918), StringLookup.GetString(2946) + timeout + StringLookup.GetString(3040));
            item.SetScriptEventByName(StringLookup.GetString(3282), StringLookup.GetString(3316));

            if (!AddExchange(storage, 51, new byte[]
            {
                2
            }, new byte[]
            {
                2
            }, true))
            {
                return false;
            }

            item = (IScriptableExchangeData)storage.get_Items(storage.count - 1u);
            item.SetScriptEventByName(StringLookup.GetString(3046), StringLookup.GetString(3350));
            return true;
        }

        /// <summary>
        /// Checks the written region against the CRC-32 of its image bytes, as
        /// EcuFlashProtocol.VerifyRange does. The check request is scriptable when verifyOption is
        /// set, and the closing request waits up to timeout.
        /// </summary>
        private bool VerifyRegion(IExchangeStorage storage, uint startAddress, uint endAddress, byte[] data, uint offset, bool verifyOption, double timeout)
        {
            // The CRC covers endAddress - startAddress + 1 bytes from offset, for example 45056
            // bytes from offset 32768 for the shortened region. This matches the span that
            // TransferData sent.
            if (!IsAddressRangeAllowed(startAddress, endAddress))
            {
                return false;
            }

            uint crc = EcuFlash.EcuFlashProtocol.ComputeCrc32(data, offset, endAddress - startAddress + 1u);
            // Eleven bytes: 1, the start and end addresses as three bytes each, then the CRC as
            // four bytes, index 3 first.
            if (!AddExchange(storage, 49, new byte[]
            {
                1,
                GetByte(startAddress, 2),
                GetByte(startAddress, 1),
                GetByte(startAddress, 0),
                GetByte(endAddress, 2),
                GetByte(endAddress, 1),
                GetByte(endAddress, 0),
                GetByte(crc, 3),
                GetByte(crc, 2),
                GetByte(crc, 1),
                GetByte(crc, 0)
            }, new byte[]
            {
                1
            }, verifyOption))
            {
                return false;
            }

            if (!AddExchange(storage, 51, new byte[]
            {
                1
            }, new byte[]
            {
                1
            }, true))
            {
                return false;
            }

            var item = (IScriptableExchangeData)storage.get_Items(storage.count - 1u);
            item.SetScriptEventByName(StringLookup.GetString(2918), StringLookup.GetString(2946) + timeout + StringLookup.GetString(3040));
            item.SetScriptEventByName(StringLookup.GetString(3046), StringLookup.GetString(3350));
            return true;
        }

        private bool TransferData(IExchangeStorage storage, uint startAddress, uint endAddress, byte[] data, uint offset, uint blockSize)
        {
            // Both ends count, so 2684616704..2685403135 gives 786432 bytes.
            uint size = endAddress - startAddress + 1u;
            if (!IsAddressRangeAllowed(startAddress, startAddress + size))
            {
                return false;
            }

            // With a zero block size, position would never advance and the loop would not end.
            // Every caller passes 240.
            if (blockSize == 0u || blockSize > 254u)
            {
                return false;
            }

            // Byte 3 is left at zero, between the three start-address bytes and the three size
            // bytes. The reply is expected to be 254.
            byte[] request = new byte[7];
            request[0] = GetByte(startAddress, 2);
            request[1] = GetByte(startAddress, 1);
            request[2] = GetByte(startAddress, 0);
            request[4] = GetByte(size, 2);
            request[5] = GetByte(size, 1);
            request[6] = GetByte(size, 0);
            if (!AddExchange(storage, 52, request, new byte[]
            {
                254
            }, false))
            {
                return false;
            }

            // Sends full blocks and one shorter final block. For example, 786432 bytes at 240 per
            // block gives 3276 full blocks plus 192 bytes, so 3277 sid 54 requests.
            int position = 0;
            while (position < size)
            {
                uint length = (uint)(size - position);
                if (length > blockSize)
                {
                    length = blockSize;
                }

                var block = new byte[length];
                // If offset plus size runs past data.Length, this throws ArgumentException instead
                // of returning false.
                Array.Copy(data, position + offset, block, 0L, length);
                if (!AddExchange(storage, 54, block, new byte[0], false))
                {
                    return false;
                }

                position += (int)length;
            }

            // Sid 55 with an empty payload follows the last block.
            return AddExchange(storage, 55, new byte[0], new byte[0], false);
        }

        /// <summary>
        /// Adds sid 17 with byte 1, expecting 1, then sid 130 with no payload and null response
        /// data.
        /// </summary>
        private bool ResetEcu(IExchangeStorage storage)
        {
            if (!AddExchange(storage, 17, new byte[]
            {
                1
            }, new byte[]
            {
                1
            }, false))
            {
                return false;
            }

            if (!AddExchange(storage, 130, new byte[0], null, false))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The scriptable flag is passed straight to the transport. The erase and verify steps
        /// later attach script events only to items that were added with scriptable set.
        /// </summary>
        private bool AddExchange(IExchangeStorage storage, byte sid, byte[] data, byte[] responseData, bool scriptable)
        {
            return transport.AddExchange(storage, sid, data, responseData, scriptable);
        }

        /// <summary>
        /// Accepts only ordered ranges lying wholly within 2684354560..2701131775, inclusive. The
        /// widest region used, which ends at 2685403135, passes.
        /// </summary>
        private bool IsAddressRangeAllowed(uint startAddress, uint endAddress)
        {
            if (startAddress <= endAddress
                && startAddress >= 2684354560u
                && endAddress >= 2684354560u
                && startAddress <= 2701131775u
                && endAddress <= 2701131775u)
            {
                return true;
            }

            // A rejected range is traced here, and the false result then stops the whole sequence
            // through each caller's early return.
            Trace.WriteLine(StringLookup.GetString(3150));
            return false;
        }
    }
}
