/*
 * Builds the MAUI app and its service container, then starts a local HTTP server whose web API
 * answers with SignController. The server is created only after Build, because the controller
 * factory resolves its R4B service, logger and database context from the built container. The port
 * comes from SignServerPort: ELLEVEX_SIGN_PORT=9000 gives port 9000, while an unset or non-numeric
 * value gives 8181.
 */
using CommunityToolkit.Maui;
using EmbedIO;
using EmbedIO.WebApi;
using ElleVex.Controllers;
using ElleVex.Pages;
using LanleRex.Database;
using LanleRex.Services;
using LanleRex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ElleVex;

public static class MauiProgram
{
    /// <summary>Port of the local signing server (/sign): ELLEVEX_SIGN_PORT, else 8181.</summary>
    public static int SignServerPort =>
        int.TryParse(Environment.GetEnvironmentVariable("ELLEVEX_SIGN_PORT"), out var port) ? port : 8181;

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit();

        // These are transient, so each GetRequiredService call below makes a new context or
        // logger, while IR4bService always resolves to the one shared instance.
        builder.Services.AddTransient<ApplicationContext>();
        builder.Services.AddTransient<ILogger, LoggerService>();
        // One instance: it keeps the culture that R4B requests carry.
        builder.Services.AddSingleton<IR4bService, R4bService>();
        builder.Services.AddTransient<ICertificateService, CertificateService>();
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<Certificates>();

        var app = builder.Build();

        var services = app.Services;
        // The controller factory is a lambda that resolves services each time it runs, so a
        // controller it builds gets fresh transient services but the same R4B service.
        new WebServer($"http://localhost:{SignServerPort}/")
            .WithWebApi("/", module => module.WithController(() => new SignController(
                services.GetRequiredService<IR4bService>(),
                services.GetRequiredService<ILogger>(),
                services,
                services.GetRequiredService<ApplicationContext>())))
            .Start();

        return app;
    }
}
