using System.Collections.Generic;

using CarExchangeStorageLib;

namespace ML2Mini
{
    /// <summary>
    /// The ECU variants that Me17SequenceWriter builds a write sequence for.
    /// </summary>
    public enum ECUType
    {
        ME17_9_7_VAZ,
        ME17_9_7_UAZ_M_E3,
        ME17_9_7_UAZ_ME_E3,
        ME17_9_7_UAZ_M_ME_E4
    }

    /// <summary>
    /// Base of the ECU writers: each builds the write sequence of its ECU from an image and names
    /// the protocol description that the protocol manager runs it with.
    /// </summary>
    public abstract class ECUHelper
    {
        public ECUType ecuType;

        public abstract string GetProtocolData();

        public abstract bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] data, object variables);

        /// <summary>
        /// Byte index of value, 0 being the least significant.
        /// </summary>
        protected static byte GetByte(uint value, int index)
        {
            return (byte)(value >> (8 * index));
        }
    }
}
