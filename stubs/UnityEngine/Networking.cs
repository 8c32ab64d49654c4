// Part of the stand-in of the Unity engine: the namespace UnityEngine.Networking, which the scripts import but do not use.
namespace UnityEngine.Networking
{
    // only there so that `using UnityEngine.Networking;` compiles
    public static class NamespaceAnchor { }
}
