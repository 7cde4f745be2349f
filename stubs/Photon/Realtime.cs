// Stand-in for Photon.Realtime (the networking library is not available here): players, the room, the options
// of a raised event and the callback interfaces. Rooms hold the local client and any players the host adds.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }

        public string NickName { get; set; }

        public bool IsLocal { get; }

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public class Room
    {
        public Room(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public int PlayerCount => Players.Count;

        public int MasterClientId { get; internal set; }
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public enum EventCaching : byte
    {
        DoNotCache = 0
    }

    public class RaiseEventOptions
    {
        public EventCaching CachingOption;

        public ReceiverGroup Receivers;

        // When set, the event goes to these actors only and Receivers is not looked at.
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);

        void OnPlayerLeftRoom(Player otherPlayer);

        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);

        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);

        void OnMasterClientSwitched(Player newMasterClient);
    }
}
