namespace RalroRia.Core;

/// <summary>A one-time pairing offer: the QR code's URL and when it stops working.</summary>
public sealed record Invitation(string Url, DateTimeOffset ExpiresAt);

/// <summary>A phone that paired with this host.</summary>
public readonly record struct PairedDevice(string Id, string Name);
