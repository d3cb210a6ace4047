using Xunit;
namespace Tests
{
    public class SmokeTests
    {
        [Fact]
        public void UserAgentNamesTheUtility()
        {
            Assert.StartsWith("ZenraTro-Utility/2.2.0", TokenSigningEnv.Common.TSConstant.UserAgent());
        }
    }
}
