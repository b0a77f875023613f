// Stand-in for the lab's data server "Suite" (and the Suite host's audit-trail service): a small web app that
// serves the endpoints the instrument's Suite client calls, keeps in memory what it is sent and answers from it.
// Start: dotnet run --project stubs/SuiteServer [--urls http://127.0.0.1:PORT]; settings in SuiteServer.json.
namespace SuiteServer;

public static class SuiteServerApp
{
    public static void Main(string[] args)
    {
        Create(args).Run();
    }

    /// <summary>
    /// The stand-in's web app; the address comes from --urls or SuiteServer.json ("Urls").
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.AddJsonFile("SuiteServer.json", optional: true).AddCommandLine(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(new SuiteState(Path.Combine(AppContext.BaseDirectory, builder.Configuration["LabwareFolder"] ?? "Data/Labware")));

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            await app.Services.GetRequiredService<SuiteState>().RecordAsync(context.Request);
            await next();
        });

        app.MapConnection();
        app.MapPlates();
        app.MapFiles();
        app.MapAuditTrail();
        app.MapLabAutomation();
        app.MapStandIn();
        app.MapNorvoLio();
        return app;
    }
}
