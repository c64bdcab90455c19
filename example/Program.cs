using System;
using System.IO;
using JPOGTrex.Example;
using UnityEngine;

// The start: runs the plug-in on the scenario file named on the command line, printing what it logs and a
// status line each second.
if (args.Length != 1) {
    Console.Error.WriteLine("usage: dotnet run --project example -- <scenario file>");
    return 2;
}

TrexScene scene;
try {
    scene = TrexScene.Load(File.ReadAllLines(args[0]));
} catch (Exception e) when (e is FormatException || e is IOException) {
    Console.Error.WriteLine(e.Message);
    return 1;
}

for (int second = 1; second <= scene.Seconds + 1e-3f; second++) {
    scene.RunFor(1f);
    Console.WriteLine(scene.Status());
}
return 0;
