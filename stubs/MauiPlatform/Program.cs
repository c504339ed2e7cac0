// Start of the app on the MAUI platform stand-in: runs until Ctrl+C or until the app quits (tray Exit).
using MauiPlatform;

var host = await PlatformHost.StartAsync();
Console.WriteLine($"[host] ElleVex runs on {Microsoft.Maui.Devices.DeviceInfo.Current.Platform}; /sign listens on http://localhost:{ElleVex.MauiProgram.SignServerPort}/sign");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await Task.WhenAny(stop.Task, host.Quit.Task);
