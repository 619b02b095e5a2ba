/// <summary>
/// Const values are compiled into each caller, so rebuild callers after changing them.
/// </summary>
internal static class CommonVersionInfo
{
   internal const string MarketVersion = "2406";
   internal const int CopyrightYear = 2024;
}
