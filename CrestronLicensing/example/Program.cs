// The licensing library's one short example: start licensing for a made-up driver, apply an
// offline key when one is given, ask the licence API once, and print the state after each step.
// Usage: dotnet run -- <storage folder> <licence API URL> [offline key]
using System;
using CrestronLicensing;

if (args.Length < 2)
{
    Console.WriteLine("usage: <storage folder> <licence API URL> [offline key]");
    return 1;
}

var license = new LicenseManager(new LicenseConfig
{
    DriverId = "example-driver",
    DriverVersion = "1.0.0",
    ProcessorMac = "02:00:00:00:00:01",
    ApiBaseUrl = args[1],
    RsaPublicKeyXml = null,
    OfflineKeySecret = "example-driver-offline-secret",
    StoragePath = args[0],
    Logger = msg => Console.WriteLine("  log: " + msg)
});

license.Initialize();
Console.WriteLine("After Initialize: " + license.State + " - " + license.StatusMessage);

if (args.Length > 2)
{
    license.ApplyOfflineKey(args[2]);
    Console.WriteLine("After ApplyOfflineKey: " + license.State + " - " + license.StatusMessage);
}

license.CheckNow();
Console.WriteLine("After CheckNow: " + license.State + " - " + license.StatusMessage);
license.Dispose();
return 0;
