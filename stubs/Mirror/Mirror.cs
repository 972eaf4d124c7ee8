/*
 * Stand-in for Mirror's networking as the game's Il2Cpp build exposes it (Il2CppMirror): the
 * server and client flags that the host sets for a co-op run, and the networked component base.
 */
using UnityEngine;

namespace Il2CppMirror
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
        public static bool activeHost { get; set; }
        public static Dictionary<int, object> connections { get; } = new();
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
        public static bool isConnected { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer { get; set; }
        public bool isClient { get; set; }
        public bool isLocalPlayer { get; set; }
        public uint netId { get; set; }
    }
}
