/*
 * Builds one KWP2000 exchange from a service ID, its request data and the expected response data,
 * then appends it to the given storage, either directly or wrapped in a scriptable item.
 */
using CarExchangeStorageLib;

namespace CarExchangeProtocol
{
    /// <summary>
    /// Adds one request, with the response it expects, to an exchange storage.
    /// </summary>
    internal class ExchangeTransport
    {
        internal bool AddExchange(IExchangeStorage storage, byte sid, byte[] data, byte[] responseData, bool scriptable)
        {
            if (scriptable)
            {
                CoScriptableExchangeData item = new CoScriptableExchangeDataClass();
                item.exchangeData = CreateExchangeData(sid, data, responseData);
                storage.AddItem((IExchangeData)item);
            }
            else
            {
                storage.AddItem(CreateExchangeData(sid, data, responseData));
            }

            // No path returns false, so callers learn nothing from the result.
            return true;
        }

        private IExchangeData CreateExchangeData(byte sid, byte[] data, byte[] responseData)
        {
            CoExchangeData exchange = new CoExchangeDataClass();
            CoKWP2000Packet request = new CoKWP2000PacketClass();
            request.KWP2000Type = default(KWP2000Packet_PacketType);
            request.SID = sid;
            // With null data the exchange gets no Request, yet the SID still feeds the response
            // built below.
            if (data != null)
            {
                request.data = data;
                exchange.Request = (IPacket)request;
            }

            // Null responseData leaves Response unset, so the exchange has no expected reply.
            if (responseData == null)
            {
                return exchange;
            }

            var response = (CoKWP2000Packet)request.CreateEmptyPositiveResponse();
            response.data = responseData;
            exchange.Response = (IPacket)response;
            return exchange;
        }
    }
}
