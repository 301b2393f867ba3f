/*
 * Runs the in-game self-test through the shared session's hook; the backreference in the pattern
 * requires the passed count to equal the total, as in 7/7.
 */
using Xunit;

namespace ValheimDiscordRelay.Tests
{
    public class HookTests
    {
        [Fact]
        public void SelfTestHookFoundTheHostsWayRunsEveryInGameTest()
        {
            string result = TestGame.Shared.Session.Hook("selftest", new string[0]);
            Assert.Matches(@"^(\d+)/\1 passed", result);
        }
    }
}
