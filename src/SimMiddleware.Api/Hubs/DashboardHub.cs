/*
 * Defines the SignalR hub that dashboard clients join and the helpers that broadcast server events
 * to them. Clients call JoinDashboard to enter the "dashboard" group, and every helper sends only
 * to that group, so a connection that has not joined receives no ModemUpdated, SmsReceived,
 * PlatformStatusChanged or UpdateProgress messages.
 */
using Microsoft.AspNetCore.SignalR;

namespace SimMiddleware.Api.Hubs;

public class DashboardHub : Hub
{
    public async Task JoinDashboard()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, "dashboard");
    }

    public async Task LeaveDashboard()
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, "dashboard");
    }
}

public static class DashboardHubExtensions
{
    public static async Task SendModemUpdate(this IHubContext<DashboardHub> hub, object modemInfo)
    {
        await hub.Clients.Group("dashboard").SendAsync("ModemUpdated", modemInfo);
    }

    public static async Task SendSmsReceived(this IHubContext<DashboardHub> hub, object smsInfo)
    {
        await hub.Clients.Group("dashboard").SendAsync("SmsReceived", smsInfo);
    }

    public static async Task SendPlatformStatus(this IHubContext<DashboardHub> hub, object platformInfo)
    {
        await hub.Clients.Group("dashboard").SendAsync("PlatformStatusChanged", platformInfo);
    }

    /// <summary>
    /// The payload is an anonymous object with stage, percent and message fields.
    /// </summary>
    public static async Task SendUpdateProgress(this IHubContext<DashboardHub> hub, string stage, int percent, string message)
    {
        await hub.Clients.Group("dashboard").SendAsync("UpdateProgress", new { stage, percent, message });
    }
}
