// Stand-in for the Mirror networking library: the session flags and the network objects that the
// plug-in reads. The host sets them; nothing goes over a network.
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active;
    }

    public static class NetworkClient
    {
        public static bool active;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer;
    }
}
