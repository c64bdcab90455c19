// Stand-in for Unity.Netcode: one process is host, server and owner, so an RPC is a plain method call.
using System;

namespace Unity.Netcode {
    public class NetworkBehaviour : UnityEngine.MonoBehaviour {
        private static ulong lastNetworkObjectId;

        public bool IsOwner => true;
        public bool IsServer => true;
        public ulong NetworkObjectId { get; } = ++lastNetworkObjectId;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute {
        public bool RequireOwnership { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }
}
