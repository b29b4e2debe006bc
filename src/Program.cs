using System;
using System.IO;
using NAudio.CoreAudioApi;
using ObleRio.Audio;

namespace ObleRio
{
    /// <summary>
    /// The start: reads typed commands, one a line, and runs them on the default communication
    /// endpoints until "exit" or the end of the input.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage: status | sidetone on|off|toggle | sidetone-volume N | output-volume N | input-volume N | exit  (N in percent)";

        private static void Main()
        {
            using var enumerator = new MMDeviceEnumerator();
            Run(enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications),
                enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications),
                Console.In, Console.Out);
        }

        internal static void Run(MMDevice render, MMDevice capture, TextReader input, TextWriter output)
        {
            string? line;
            while ((line = input.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words is ["exit"]) return;
                output.WriteLine(Execute(render, capture, words));
            }
        }

        private static string Execute(MMDevice render, MMDevice capture, string[] words)
        {
            switch (words)
            {
                case ["status"]:
                    return "sidetone: " + SidetoneStatus(render)
                        + "\noutput volume: " + Percent(VolumeControl.GetOutputVolume(render))
                        + "\ninput volume: " + Percent(VolumeControl.GetInputVolume(capture));
                case ["sidetone", "on" or "off"]:
                    return SidetoneControl.SetEnabled(render, words[1] == "on")
                        ? "sidetone: " + words[1]
                        : "sidetone: this device has no sidetone control";
                case ["sidetone", "toggle"]:
                    return "sidetone: " + (SidetoneControl.Toggle(render) ? "on" : "off");
                case ["sidetone-volume", var n] when int.TryParse(n, out int percent):
                    return SetLevel("sidetone volume", SidetoneControl.SetVolume(render, percent / 100f),
                        () => SidetoneControl.GetVolume(render));
                case ["output-volume", var n] when int.TryParse(n, out int percent):
                    return SetLevel("output volume", VolumeControl.SetOutputVolume(render, percent / 100f),
                        () => VolumeControl.GetOutputVolume(render));
                case ["input-volume", var n] when int.TryParse(n, out int percent):
                    return SetLevel("input volume", VolumeControl.SetInputVolume(capture, percent / 100f),
                        () => VolumeControl.GetInputVolume(capture));
                default:
                    return Usage;
            }
        }

        private static string SidetoneStatus(MMDevice render)
        {
            if (!SidetoneControl.IsSupported(render)) return "not supported";
            return (SidetoneControl.IsEnabled(render) ? "on, " : "off, ")
                + (SidetoneControl.HasVolume(render) ? "level " + Percent(SidetoneControl.GetVolume(render)) : "no level control");
        }

        private static string SetLevel(string name, bool set, Func<float?> readBack) =>
            name + ": " + (set ? Percent(readBack()) : "failed");

        private static string Percent(float? level) =>
            level is { } value ? (int)Math.Round(value * 100) + "%" : "unavailable";
    }
}
