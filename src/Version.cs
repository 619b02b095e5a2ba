/// <summary>
/// Holds the market version number as a compile-time integer constant.
/// </summary>
internal static class MarketVersionInfo
{
    internal const int MarketVersion = 2006;
}
