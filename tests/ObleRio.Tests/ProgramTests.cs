using System;
using System.IO;
using WindowsAudio;
using Xunit;

namespace ObleRio.Tests
{
    /// <summary>
    /// The jobs, typed into Program.Run on the stand-in headsets. One class, so that the tests
    /// never run at once: the KS filter's state is the process's.
    /// </summary>
    public class ProgramTests
    {
        private const string Usage =
            "usage: status | sidetone on|off|toggle | sidetone-volume N | output-volume N | input-volume N | exit  (N in percent)";

        private static string[] Run(Headset headset, string commands)
        {
            var output = new StringWriter();
            Program.Run(headset.Render, headset.Capture, new StringReader(commands), output);
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool SidetoneMuted(Headset headset) =>
            headset.SidetoneMute?.Muted ?? Headset.KsSidetoneMute != 0;

        private static float SidetoneDb(Headset headset) =>
            headset.SidetoneVolume?.LevelDb ?? Headset.KsSidetoneLevel / 65536f;

        [Fact]
        public void StatusReportsSidetoneAndVolumesOfEachHeadset()
        {
            Assert.Equal(new[] { "sidetone: off, level 9%", "output volume: 50%", "input volume: 50%" },
                Run(Headset.Create("topology"), "status"));

            Headset.KsSidetoneMute = 0;
            Headset.KsSidetoneLevel = 0;
            Assert.Equal("sidetone: on, level 100%", Run(Headset.Create("ks"), "status")[0]);

            Assert.Equal(new[] { "sidetone: not supported", "output volume: 50%", "input volume: 50%" },
                Run(Headset.Create("none"), "status"));
        }

        [Theory]
        [InlineData("topology")]
        [InlineData("ks")]
        public void SidetoneOnAndOffSwitchTheMute(string name)
        {
            var headset = Headset.Create(name);
            Assert.Equal(new[] { "sidetone: on" }, Run(headset, "sidetone on"));
            Assert.False(SidetoneMuted(headset));
            Assert.Equal(new[] { "sidetone: off" }, Run(headset, "sidetone off"));
            Assert.True(SidetoneMuted(headset));
        }

        [Theory]
        [InlineData("topology")]
        [InlineData("ks")]
        public void SidetoneToggleSwitchesOverAndPrintsTheNewState(string name)
        {
            var headset = Headset.Create(name);
            Assert.Equal(new[] { "sidetone: off", "sidetone: on" }, Run(headset, "sidetone off\nsidetone toggle"));
            Assert.False(SidetoneMuted(headset));
        }

        [Fact]
        public void SidetoneToggleThatTheKsFilterRefusesPrintsTheUnchangedState()
        {
            var headset = Headset.Create("ks");
            Run(headset, "sidetone off");
            Headset.KsRejectsSets = true;
            try
            {
                Assert.Equal(new[] { "sidetone: off" }, Run(headset, "sidetone toggle"));
            }
            finally
            {
                Headset.KsRejectsSets = false;
            }
            Assert.True(SidetoneMuted(headset));
        }

        [Theory]
        [InlineData("topology")]
        [InlineData("ks")]
        public void SidetoneVolumeSetsTheLevelOnTheAmplitudeCurve(string name)
        {
            var headset = Headset.Create(name);
            Assert.Equal(new[] { "sidetone volume: 50%" }, Run(headset, "sidetone-volume 50"));
            // 50% of -40..0 dB in amplitude: 20 log10(0.01 + 0.5 * 0.99).
            Assert.Equal(-5.934, SidetoneDb(headset), 2);
        }

        [Theory]
        [InlineData("output-volume 30", "output volume: 30%")]
        [InlineData("input-volume 30", "input volume: 30%")]
        public void EndpointVolumesAreSetAndReadBack(string command, string printed)
        {
            var headset = Headset.Create("none");
            Assert.Equal(new[] { printed }, Run(headset, command));
            Assert.Equal(0.3f, command.StartsWith("output") ? headset.Output.Level : headset.Input.Level, 3);
        }

        [Theory]
        [InlineData("topology", "sidetone-volume 150", "sidetone volume: 100%")]
        [InlineData("ks", "sidetone-volume -5", "sidetone volume: 0%")]
        [InlineData("none", "output-volume 150", "output volume: 100%")]
        [InlineData("none", "input-volume 150", "input volume: 100%")]
        [InlineData("none", "sidetone on", "sidetone: this device has no sidetone control")]
        public void LevelsOutOfRangeAreClampedAndAMissingControlIsReported(string name, string command, string printed)
        {
            Assert.Equal(new[] { printed }, Run(Headset.Create(name), command));
        }

        [Fact]
        public void MistypedCommandsPrintTheUsageAndChangeNothing()
        {
            var headset = Headset.Create("topology");
            Assert.Equal(new[] { Usage, Usage, Usage, Usage },
                Run(headset, "sidetone-volume\noutput-volume loud\nvolume 20\nsidetone"));
            Assert.True(headset.SidetoneMute!.Muted);
            Assert.Equal(-20f, headset.SidetoneVolume!.LevelDb);
            Assert.Equal(0.5f, headset.Output.Level);
        }

        [Fact]
        public void ExitStopsReadingCommands()
        {
            var headset = Headset.Create("none");
            Assert.Equal(new[] { "output volume: 10%" }, Run(headset, "output-volume 10\nexit\noutput-volume 90"));
            Assert.Equal(0.1f, headset.Output.Level, 3);
        }
    }
}
