// Engine stand-in host (not Godot): Godot's command line, starting a scene class of the game on the stand-in's main loop.
using System;
using System.IO;
using System.Linq;
using Godot;

// Engine options, then "--", then the user args: --scene res://Name.tscn starts the Node class Name.
string scene = "res://Main.tscn";
int quitAfter = -1, i = 0;
for (; i < args.Length && args[i] != "--"; i++)
    switch (args[i])
    {
        case "--scene": scene = args[++i]; break;
        case "--quit-after": quitAfter = int.Parse(args[++i]); break;
        case "--path": ProjectSettings.ResRoot = Path.GetFullPath(args[++i]); break;
        case "--headless": break;
        default: GD.PushWarning("Unknown engine option: " + args[i]); break;
    }
OS.UserArgs = args.Skip(i + 1).ToArray();
return SceneTree.Run(scene, path => typeof(Main).Assembly.GetTypes()
    .Where(t => t.Name == Path.GetFileNameWithoutExtension(path) && t.IsSubclassOf(typeof(Node)))
    .Select(t => (Node)Activator.CreateInstance(t)!).FirstOrDefault(), quitAfter);
