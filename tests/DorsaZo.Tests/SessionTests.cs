using Xunit;

namespace DorsaZo.Tests
{
    public class SessionTests : IClassFixture<DocServerFixture>
    {
        readonly DocServerFixture fixture;
        public SessionTests(DocServerFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void LoginReadsSessionValuesAndLogsOut()
        {
            string result = Window.Run(fixture.Login + "getparam username\ngetparam Server\ngetparam port\nlogout\n");
            Assert.Contains("ExitCode=0", result);
        }
    }
}
