// Stands in for all of the app's outside parties at once: starts them on loopback and runs until Ctrl+C.
using System.Runtime.InteropServices;
using OutsideServers;

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });

var settings = StandInSettings.FromEnvironment();
settings.Log = line => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");

await using var servers = await StandInServers.StartAsync(settings);

Console.WriteLine($"R4B API             {servers.R4bApiUri}");
Console.WriteLine($"Certificate service {servers.CertServiceUri}");
Console.WriteLine($"R4B front           {servers.FrontUri}  (GET /ip, POST /front/sign)");
Console.WriteLine($"Public-IP echo      {servers.PublicIpUri}");
Console.WriteLine($"SMTP                localhost:{servers.SmtpPort}  (login {settings.SmtpUser}, mail in {servers.MailDir})");
Console.WriteLine($"App's /sign         {settings.AppSignUri}");
Console.WriteLine($"Data                {servers.DataDir}");
Console.WriteLine("Export for the app:");
foreach (var line in servers.EnvironmentLines)
    Console.WriteLine("  " + line);
Console.WriteLine("Ctrl+C stops.");

await stop.Task;
Console.WriteLine("Stopping.");
