/* Stand-in for the Unity engine's networking: the host is the server. */
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active => true;
    }
}
