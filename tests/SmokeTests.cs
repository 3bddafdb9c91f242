using Xunit;

namespace LotteryMonitor.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Builds() { Assert.Equal("3.0.49", MainForm.DefaultAppVersion); }
    }
}
