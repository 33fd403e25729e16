/*
 * Immutable record pairing a required executable path with a client root path that may be null.
 */
namespace PrireNex;

internal sealed record KnownClientLocation(
    string? ClientRootPath,
    string ExecutablePath);
