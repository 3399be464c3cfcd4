using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SimMiddleware.Core.Domain;
using SimMiddleware.Infrastructure.Persistence;

namespace SimMiddleware.Tests;

/// <summary>Программа целиком (Program) на временном файле SQLite, без модемов и платформ.</summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A Guid in the file name gives each factory instance its own database.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"simmiddleware-test-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // UseSetting overrides configuration before the host is built, so these values win over
        // appsettings.
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={_dbPath}");
        builder.UseSetting("Modems:AutoScan", "false");
        builder.UseSetting("Platforms:OnlineSim:BaseUrl", "http://127.0.0.1:9/");
    }

    public async Task<T> WithDbAsync<T>(Func<AppDbContext, Task<T>> action)
    {
        // AppDbContext is scoped, so each call gets a fresh context in a fresh scope, and the
        // scope is disposed once the action completes.
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public Task<SimCard> AddSimAsync(string phone, NumberState state = NumberState.Ready) => WithDbAsync(async db =>
    {
        // ComPort and Imsi are derived from the phone, so distinct phones give distinct values;
        // for example, "+5491100000001" gives ComPort "/dev/tty+5491100000001" and Imsi
        // "7220+5491100000001".
        var sim = new SimCard { ComPort = "/dev/tty" + phone, Phone = phone, Imsi = "7220" + phone, State = state };
        db.SimCards.Add(sim);
        await db.SaveChangesAsync();
        return sim;
    });

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port; stopping the listener releases it for the caller
        // to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Путь от корня репозитория (заглушки из stubs/).</summary>
    public static string RepoPath(string relative)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, relative);
    }

    /// <summary>Запустить заглушку и дождаться, пока её порт на 127.0.0.1 примет соединение.</summary>
    public static Process StartStandIn(string file, IEnumerable<string> args, int port)
    {
        var process = Process.Start(file, args);
        // Up to 150 probes, 100 ms apart (about 15 s); the process is returned even if the port
        // never opened.
        for (var i = 0; i < 150; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        return process;
    }

    /// <summary>Читать, пока done не выполнится или не пройдут 10 с.</summary>
    public static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        // Up to 100 more reads, 100 ms apart. The last value is returned whether or not done held,
        // so callers must assert on it.
        for (var i = 0; i < 100 && !done(value); i++)
        {
            await Task.Delay(100);
            value = await read();
        }
        return value;
    }

    protected override void Dispose(bool disposing)
    {
        // The base class runs first so the host stops before the database file is deleted.
        base.Dispose(disposing);
        File.Delete(_dbPath);
    }
}
