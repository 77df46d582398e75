// Starts Valheim the way the game does, on the stand-ins: dotnet run --project example -- MoreStars [more plugins]
using System;
using System.Collections.Generic;
using UnityEngine;

Dictionary<string, System.Reflection.Assembly> catalogue = GameHost.Catalogue();
foreach (string name in args)
    if (!catalogue.ContainsKey(name)) {
        Console.Error.WriteLine("Unknown plugin " + name + ". Plugins that can be loaded: " + string.Join(", ", catalogue.Keys));
        return 1;
    }
GameHost.Start(true, args);
Engine.Run(3f);
GameHost.Stop();
return 0;
