// Stands in for the IoT telemetry server that TeldaZo.Client talks to.
// Usage: dotnet run --project stubs/TelemetryServer -- [seed.json] [port] (dotnet run starts it in stubs/TelemetryServer)
using System.Text.Json;
using TelemetryServer;

var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(args.Length > 0 ? args[0] : "seed.json"), Server.Json)!;
using var server = Server.Start(seed, args.Length > 1 ? int.Parse(args[1]) : 7443);
Console.WriteLine("Telemetry stand-in listening on " + server.Url + " (certificate trusted until it stops; Ctrl+C stops it)");
server.WaitForShutdown();
