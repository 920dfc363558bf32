// Stand-in for the game's script host: it does the host's part and no more. From its own folder (the game
// folder, with scripts/), it creates every Script of the Convoys assembly as the game's loader does, ticks
// them for a fixed number of frames while game time goes on, prints the entities they created, then aborts them.
using GTA;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

Directory.SetCurrentDirectory(AppContext.BaseDirectory);
Script[] scripts = Assembly.Load("Convoys").GetTypes().Where(t => t.IsSubclassOf(typeof(Script)))
	.Select(t => (Script)Activator.CreateInstance(t)).ToArray();
for (int frame = 0; frame < 300; frame++)
{
	Game.GameTime += 50;
	foreach (Script s in scripts) s.RaiseTick();
}
foreach (Entity e in World.Entities)
{
	string line = e.Model + " at " + e.Position;
	if (e is Ped p) line += p.IsOnFoot ? ", on foot" : ", in " + p.CurrentVehicle.Model + " seat " + (Array.IndexOf(p.CurrentVehicle.Seats, p) - 1);
	if (e.CurrentBlip != null) line += ", blip " + e.CurrentBlip.Sprite + " " + e.CurrentBlip.Color + " alpha " + e.CurrentBlip.Alpha;
	if (e is Ped q && q.TaskLog.Count > 0) line += ", tasks: " + string.Join(", ", q.TaskLog.Distinct());
	Console.WriteLine(line);
}
foreach (Script s in scripts) s.RaiseAborted();
Console.WriteLine("After Aborted: " + World.Entities.Count(e => e.Exists()) + " of " + World.Entities.Count + " entities exist.");
