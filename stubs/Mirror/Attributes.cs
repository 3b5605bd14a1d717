// Stand-in for Mirror's attributes ([SyncVar], [Command], [ClientRpc], [TargetRpc], [Server], [ShowInInspector]): markers; the methods run where they are called (host).
using System;

namespace Mirror
{
    // The MirrorWeaver source generator writes the Network<field> property (with the hook call) for these fields.
    [AttributeUsage(AttributeTargets.Field)]
    public partial class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class CommandAttribute : Attribute
    {
        public bool requiresAuthority = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ClientRpcAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class TargetRpcAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ServerAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public partial class ShowInInspectorAttribute : Attribute
    {
    }
}
