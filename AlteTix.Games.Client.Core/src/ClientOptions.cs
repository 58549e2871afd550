using AlteTix.Games.Client.Core.Installs;

namespace AlteTix.Games.Client.Core;

/// <summary>The "Platform" section of the client's configuration.</summary>
public sealed class ClientOptions
{
    /// <summary>The platform server's address; set in the configuration, never in code.</summary>
    public string ServerUrl { get; set; } = string.Empty;

    /// <summary>A PEM public key that replaces the embedded one, for a server that signs with its own key.</summary>
    public string? ManifestPublicKey { get; set; }

    public string EffectiveManifestPublicKey =>
        string.IsNullOrWhiteSpace(ManifestPublicKey) ? ManifestTrust.EmbeddedPublicKey() : ManifestPublicKey;
}
