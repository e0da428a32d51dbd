namespace BranoNex;

/// <summary>
/// The phone's connection to a node, stored as JSON in SecureStorage. PendingSharing is a sharing
/// choice that the node has not accepted yet.
/// </summary>
public sealed record PhoneBinding(
    string Origin,
    string Token,
    string Name,
    bool Child,
    bool SharingEnabled = false,
    bool? PendingSharing = null);

/// <summary>
/// One location fix, posted to the node as JSON and kept in SecureStorage until it is sent.
/// </summary>
public sealed record PhoneSample(double Latitude, double Longitude, double Accuracy, DateTime CapturedUtc);

/// <summary>
/// The node's answer to the phone's state request.
/// </summary>
public sealed record DeviceState(bool Enabled, string Name, DateTime? ReceivedUtc);
