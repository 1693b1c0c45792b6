// Stand-in for Photon PUN and Photon Realtime (the network cannot be had here): whether this
// game is in a room and whether the local player is its master client.
namespace Photon.Realtime
{
    public sealed class Player { public bool IsMasterClient { get; set; } = true; }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static Photon.Realtime.Player LocalPlayer { get; } = new Photon.Realtime.Player();
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
    }
}
