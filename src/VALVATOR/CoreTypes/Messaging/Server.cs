/*
 * Declares signals for server start, host start and client connection events, one carrying an int
 * on disconnect, and content pack update checks and downloads.
 */
using deVoid.Utils;

namespace VALVATOR.CoreTypes.Messaging {
    public class OnServerStartedSignal : ASignal { }
    public class OnHostStartedSignal : ASignal { }
    public class OnClientConnectedSignal : ASignal { }
    public class OnClientDisconnectedSignal : ASignal { }
    public class ServerOnClientDisconnected : ASignal<int> { }

    public class CheckForContentPackUpdatesSignal : ASignal { }
    public class DownloadContentPackUpdatesSignal : ASignal { }
}
