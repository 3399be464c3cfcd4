/*
 * Builds and runs the web host. It registers SQLite persistence and audit, the singleton number,
 * SMS, currency and modem services, three platform connectors and the background hosted services.
 * Each connector is registered once by its concrete type and exposed again as IPlatformConnector,
 * so code that enumerates the interface gets those same instances. The database schema is ensured
 * before app.Run starts the host and its hosted services. The app serves static files, controllers
 * and the dashboard SignalR hub.
 */
using Microsoft.EntityFrameworkCore;
using SimMiddleware.Api.Hubs;
using SimMiddleware.Api.Services;
using SimMiddleware.Core.Currency;
using SimMiddleware.Core.Modems;
using SimMiddleware.Core.Numbers;
using SimMiddleware.Core.Platforms;
using SimMiddleware.Infrastructure.Audit;
using SimMiddleware.Infrastructure.Persistence;
using SimMiddleware.Infrastructure.Redis;
using SimMiddleware.Platforms.HeroSms;
using SimMiddleware.Platforms.OnlineSim;
using SimMiddleware.Platforms.SimAggregator;

// --no-update передаёт updater.bat после обновления: обычный запуск
var builder = WebApplication.CreateBuilder(args.Where(a => a != "--no-update").ToArray());

// Локальные настройки (PlatformsController.SaveConfig) поверх appsettings.json
builder.Configuration.AddJsonFile("appsettings.local.json", optional: true, reloadOnChange: true);

builder.Services.AddControllers();
builder.Services.AddSignalR();

// База данных и аудит
builder.Services.AddDbContext<AppDbContext>(o => o.UseSqlite(builder.Configuration.GetConnectionString("Default")));
// Maps the base DbContext to the same scoped AppDbContext, so code that asks for DbContext (such
// as CooldownService) shares one instance per scope.
builder.Services.AddScoped<DbContext>(sp => sp.GetRequiredService<AppDbContext>());
builder.Services.AddScoped<AuditService>();

// Номера, SMS, валюта, модемы
builder.Services.AddSingleton<INumberLockService, InMemoryNumberLockService>();
builder.Services.AddSingleton<NumberAllocator>();
builder.Services.AddSingleton<CooldownService>();
builder.Services.AddSingleton<SmsRouter>();
builder.Services.AddSingleton<ICurrencyConverter, CurrencyConverter>();
builder.Services.AddSingleton<ModemManager>();
builder.Services.AddSingleton<ComPortScanner>();
builder.Services.AddSingleton<ModemStatusCache>();

// Платформы: один экземпляр, доступный и по своему типу, и через IEnumerable<IPlatformConnector>
builder.Services.Configure<OnlineSimConfig>(builder.Configuration.GetSection("Platforms:OnlineSim"));
builder.Services.Configure<HeroSmsConfig>(builder.Configuration.GetSection("Platforms:HeroSms"));
builder.Services.Configure<SimAggregatorConfig>(builder.Configuration.GetSection("Platforms:SimAggregator"));
// Each of these connectors gets its own HttpClient as an extra constructor argument; its other
// dependencies come from the container.
builder.Services.AddSingleton(sp => ActivatorUtilities.CreateInstance<OnlineSimConnector>(sp, new HttpClient()));
builder.Services.AddSingleton(sp => ActivatorUtilities.CreateInstance<SimAggregatorConnector>(sp, new HttpClient()));
builder.Services.AddSingleton<HeroSmsConnector>();
// These factories resolve the concrete singleton rather than building a second connector instance.
builder.Services.AddSingleton<IPlatformConnector>(sp => sp.GetRequiredService<OnlineSimConnector>());
builder.Services.AddSingleton<IPlatformConnector>(sp => sp.GetRequiredService<SimAggregatorConnector>());
builder.Services.AddSingleton<IPlatformConnector>(sp => sp.GetRequiredService<HeroSmsConnector>());

// Фоновые сервисы
builder.Services.AddHostedService<ModemWorkerService>();
builder.Services.AddHostedService<PhoneDetectionService>();
builder.Services.AddHostedService<NumberStateService>();
builder.Services.AddHostedService<PlatformPublisherService>();
builder.Services.AddHostedService<SmsOutboxService>();

var app = builder.Build();

// AppDbContext is scoped, so it is resolved inside a temporary scope; EnsureCreated creates the
// schema only if the database does not exist and applies no migrations.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
}

// UseDefaultFiles must run before UseStaticFiles so a request for a folder is rewritten to its
// default file before static files are served.
app.UseDefaultFiles();
app.UseStaticFiles();
app.MapControllers();
app.MapHub<DashboardHub>("/hubs/dashboard");

app.Run();

/// <summary>Точка входа (нужна тестам через WebApplicationFactory).</summary>
public partial class Program { }
