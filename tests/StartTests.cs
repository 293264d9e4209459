/*
 * Checks start-up: the host must log each of Sukuna's load steps, write no error before the final
 * load line, spawn the RyomenSukunaBody player, and let one Jab tap damage the start dummy. The
 * assembly attribute runs every test in sequence, because they share the static Session.Log and
 * other static state.
 */
using System.Linq;
using RoR2;
using SukunaHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sukuna.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsSpawnsAndJabHitsTheDummy()
        {
            Session session = Session.Start();
            float before = session.Enemies[0].healthComponent.health;
            session.Execute("tap primary");
            session.Execute("wait 1");
            string log = Session.Log;
            Assert.Contains("core: accepted Ryomen Sukuna 1.4.4 contract=1", log);
            foreach (string step in new[] { "parting blade", "world cut", "world split", "text", "assets", "sounds", "vessel vow", "two bodies" })
                Assert.Contains("start-up: Sukuna's " + step + " loaded", log);
            Assert.Contains("start-up: survivor Sukuna loaded", log);
            Assert.Contains("model: rig applied prefab=RyomenSukunaBody", log);
            // IndexOf finds the final load line, and only the log before it is searched for
            // errors.
            Assert.DoesNotContain("[Error", log.Substring(0, log.IndexOf("Ryomen Sukuna 1.4.4 loaded")));
            Assert.Equal("RyomenSukunaBody", session.Player.name.Replace("(Clone)", ""));

            string status = session.Execute("status");
            Assert.Contains("machine Weapon: SukunaJabState", status);
            Assert.True(session.Enemies[0].healthComponent.health < before);
            Assert.Contains("energy", status);
            Assert.Contains("skill Primary (SukunaJab) stock 1/1", status);
        }
    }
}
