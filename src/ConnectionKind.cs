namespace Peldevik.Timing;

/// <summary>
/// Source de données de chronométrage.
/// </summary>
public enum ConnectionKind
{
    /// <summary>
    /// Offline source without timing hardware.
    /// </summary>
    Simulation,
    Serial,
    Udp,
    UbidiumGrpc,
    MyWerSerial,
    MyWerTcp,
    MylapsP3Serial,
    MylapsP3Tcp
}
