// The example start, doing the host's part: boots the stand-in world, loads the plugin as BepInEx does, then runs each
// line of standard input through the game's console and lets one second of game time pass after it.
using UnityEngine;

World.Boot(typeof(VikingsStarlevel.Plugin));
for (string line; (line = System.Console.ReadLine()) != null;)
{
    global::Console.instance.TryRunCommand(line);
    Engine.Advance(1f);
}
