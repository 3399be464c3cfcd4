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
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"simmiddleware-test-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={_dbPath}");
        builder.UseSetting("Modems:AutoScan", "false");
        builder.UseSetting("Platforms:OnlineSim:BaseUrl", "http://127.0.0.1:9/");
    }

    public async Task<T> WithDbAsync<T>(Func<AppDbContext, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public Task<SimCard> AddSimAsync(string phone, NumberState state = NumberState.Ready) => WithDbAsync(async db =>
    {
        var sim = new SimCard { ComPort = "/dev/tty" + phone, Phone = phone, Imsi = "7220" + phone, State = state };
        db.SimCards.Add(sim);
        await db.SaveChangesAsync();
        return sim;
    });

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        File.Delete(_dbPath);
    }
}
