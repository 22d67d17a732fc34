// The start: `dotnet run --project stubs/Host [data folder [other mod GUID...]]`; each line typed on standard input goes
// to the game's console, and `quit` or the end of input unloads the plug-in. Not the real game.
using Weldero.Host;

var data = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "data");
// Any further arguments are GUIDs of other mods (stand-ins) present at the start; by default none is.
HostWorld.Start(data, args.Skip(1).ToArray());
HostWorld.Frames(10);
string line;
while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (line.Trim().Length == 0) { HostWorld.Frames(); continue; }
    foreach (var output in HostWorld.Command(line)) System.Console.WriteLine(output);
}
HostWorld.Stop();
