// Stand-in for CarExchangeStorageLib, the adapter maker's exchange storage library (COM), which
// can't be had here. A small working replacement: the storage really holds the exchanges that the
// writers add, with their request and expected response packets and their script events.
using System.Collections.Generic;

namespace CarExchangeStorageLib
{
    public enum KWP2000Packet_PacketType
    {
    }

    public interface IPacket
    {
    }

    public interface CoKWP2000Packet : IPacket
    {
        KWP2000Packet_PacketType KWP2000Type { get; set; }
        byte SID { get; set; }
        byte[] data { get; set; }
        IPacket CreateEmptyPositiveResponse();
    }

    public class CoKWP2000PacketClass : CoKWP2000Packet
    {
        public KWP2000Packet_PacketType KWP2000Type { get; set; }
        public byte SID { get; set; }
        public byte[] data { get; set; }

        // A positive response has the same type, no data, and the request's SID plus 0x40.
        public IPacket CreateEmptyPositiveResponse()
        {
            return new CoKWP2000PacketClass { KWP2000Type = KWP2000Type, SID = (byte)(SID + 0x40), data = new byte[0] };
        }
    }

    public interface IExchangeData
    {
        IPacket Request { get; set; }
        IPacket Response { get; set; }
    }

    public interface CoExchangeData : IExchangeData
    {
    }

    public class CoExchangeDataClass : CoExchangeData
    {
        public IPacket Request { get; set; }
        public IPacket Response { get; set; }
    }

    public interface IScriptableExchangeData
    {
        void SetScriptEventByName(string name, string script);
    }

    public interface CoScriptableExchangeData : IScriptableExchangeData
    {
        IExchangeData exchangeData { get; set; }
    }

    // As an exchange, a scriptable item hands on the request and response of the exchange it wraps.
    public class CoScriptableExchangeDataClass : CoScriptableExchangeData, IExchangeData
    {
        private readonly Dictionary<string, string> scriptEvents = new Dictionary<string, string>();

        public IExchangeData exchangeData { get; set; }

        public IPacket Request
        {
            get => exchangeData.Request;
            set => exchangeData.Request = value;
        }

        public IPacket Response
        {
            get => exchangeData.Response;
            set => exchangeData.Response = value;
        }

        public void SetScriptEventByName(string name, string script)
        {
            scriptEvents[name] = script;
        }
    }

    public interface IExchangeStorage
    {
        uint count { get; }
        IExchangeData get_Items(uint index);
        void AddItem(IExchangeData item);
    }

    public class CoExchangeStorageClass : IExchangeStorage
    {
        private readonly List<IExchangeData> items = new List<IExchangeData>();

        public uint count => (uint)items.Count;

        public IExchangeData get_Items(uint index)
        {
            return items[(int)index];
        }

        public void AddItem(IExchangeData item)
        {
            items.Add(item);
        }
    }
}
