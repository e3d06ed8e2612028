// Stands in for starting the game with BepInEx: `layout <folder>` lays out a stand-in game folder; `<folder> [--frames N] [--print]` runs it.
using BepInEx.Host;

// Without --frames, frames is -1, so only Ctrl+C ends the loop; --print shows drawn text only on
// change.
if (args.Length == 2 && args[0] == "layout") { Runner.Layout(args[1]); Console.WriteLine("Stand-in game folder laid out at " + Path.GetFullPath(args[1])); return 0; }
if (args.Length == 0 || args[0].StartsWith('-'))
{
    Console.Error.WriteLine("usage: BepInEx.Host layout <folder> | BepInEx.Host <game folder> [--frames N] [--print]");
    return 2;
}
var frames = Array.IndexOf(args, "--frames") is var f and >= 0 && f + 1 < args.Length ? int.Parse(args[f + 1]) : -1;
var print = args.Contains("--print");
var stop = false;
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
Runner.Start(args[0]);
string? last = null;
for (var frame = 1; !stop && frame != frames + 1; frame++)
{
    var drawn = Runner.Frame();
    var text = string.Join("\n", drawn.Select(d => $"  [{d.rect.x:0},{d.rect.y:0} {d.rect.width:0}x{d.rect.height:0}] {d.text}"));
    if (print && text != last) Console.WriteLine($"frame {frame}: {drawn.Count} text(s)\n{text}");
    last = text;
    Thread.Sleep(16);
}
Runner.Stop();
Console.WriteLine("Host stopped.");
return 0;
