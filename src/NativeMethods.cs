
namespace LotteryMonitor
{
    /// <summary>
    /// Windows message id for a paint request.
    /// </summary>
    internal static class NativeMethods { public const int WM_PAINT = 0x000F; }
}
