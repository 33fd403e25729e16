namespace PrireNex;

/// <summary>
/// How the relocation window ended.
/// </summary>
internal enum RelocationOutcome
{
    Declined,
    Relocated,
    Failed,
}
