// Stand-in start: runs ObleRio on a stand-in headset, as Windows would on a real one.
// Usage: dotnet run --project stubs/WindowsAudio -- [topology|ks|none]
using System;
using WindowsAudio;

string name = args.Length > 0 ? args[0] : "topology";
if (!Headset.Names.Contains(name))
{
    Console.Error.WriteLine("usage: WindowsAudio [topology|ks|none]");
    return 2;
}
var headset = Headset.Create(name);
ObleRio.Program.Run(headset.Render, headset.Capture, Console.In, Console.Out);
return 0;
