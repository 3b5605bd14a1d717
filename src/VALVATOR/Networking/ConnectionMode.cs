namespace VALVATOR.Networking {
  /// <summary>
  /// Controls the client-to-server connection method.
  /// </summary>
  public enum ConnectionMode {
    /// <summary>
    /// Value zero, so an unset ConnectionMode defaults to NetworkDiscovery.
    /// </summary>
    NetworkDiscovery,
    Manual,
  }
}
