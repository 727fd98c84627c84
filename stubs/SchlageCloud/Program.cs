// Stand-in for the Schlage cloud and its sign-in: not the real service. Serves the Schlage cloud
// API on loopback from a seed file.
// Usage: dotnet run -- [port, default 5080] [seed file, default seed.json beside the program]
using System;
using System.IO;
using System.Threading;
using SchlageCloud;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string seedFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json");

var cloud = new CloudServer(File.ReadAllText(seedFile));
cloud.Start(port);
Console.WriteLine("Schlage cloud stand-in on http://127.0.0.1:" + port + " seeded from " + seedFile);
Thread.Sleep(Timeout.Infinite);
