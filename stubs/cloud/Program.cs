// STAND-IN FOR THE CLOUD (see CloudStandIn.cs). "setup [owner-email]" creates a business with a
// cashier and one till and prints the till's activation code; without it the stand-in serves.
using TelsaTia.Stubs.Cloud;

var setup = args.FirstOrDefault() == "setup";
var app = CloudStandIn.Build(setup ? args[1..] : args);
await CloudStandIn.InitialiseAsync(app);
if (!setup) { await app.RunAsync(); return; }
var email = args.Skip(1).FirstOrDefault(a => !a.StartsWith("--")) ?? "owner@corner.test";
Console.WriteLine($"Owner {email} (password owner-pass, PIN 4321), cashier cashier.{email} (PIN 1234).");
Console.WriteLine("Activation code: " + await CloudStandIn.SetupAsync(app, email));
