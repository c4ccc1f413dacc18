/*
 * Runs the API server in-process for tests on loopback with an OS-chosen port, using a new
 * temporary releases folder, and stops it on disposal.
 */
using Microsoft.AspNetCore.Builder;
using PlumberApi;

namespace Plumber.Tests;

/// <summary>The server stand-in on 127.0.0.1 with a free port, and a folder for its release files.</summary>
public sealed class StubServer : IAsyncLifetime
{
    private WebApplication? app;

    public string ReleasesDir { get; } = Path.Combine(Path.GetTempPath(), "plumber-releases-" + Guid.NewGuid());
    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(ReleasesDir);
        app = PlumberApiServer.Build(["--urls", "http://127.0.0.1:0", "--releases", ReleasesDir, "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        // Read after StartAsync, because only then does Urls show the bound port instead of 0.
        BaseUrl = app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        // Null if InitializeAsync never ran or Build threw.
        if (app is not null) await app.DisposeAsync();
    }
}
