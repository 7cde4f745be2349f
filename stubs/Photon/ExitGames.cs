// Stand-in for ExitGames.Client.Photon (the networking library is not available here): the event a client
// receives, the send options and the property table, as plain data.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;

        // The ActorNumber of the client that raised the event.
        public int Sender { get; set; }

        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public bool Reliability;
    }

    public class Hashtable : Dictionary<object, object>
    {
    }
}
