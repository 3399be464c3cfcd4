/*
 * Exposes HTTP endpoints that let the dashboard check for a newer build, download and install it,
 * shut the process down, or restart it. Version checks compare the executing assembly's version
 * with a version.txt fetched from the configured update base URL. An update downloads the new
 * executable, an optional icon and an optional wwwroot.zip into an update_tmp folder next to the
 * running executable, reporting progress to dashboard clients over SignalR. It then writes a batch
 * script that kills this process, swaps the files in and relaunches. Update, restart and shutdown
 * all end with ScheduleExit, which stops the host shortly after the HTTP response is returned.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using SimMiddleware.Api.Hubs;

namespace SimMiddleware.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AppController : ControllerBase
{
    /// <summary>
    /// Used by ScheduleExit to request a graceful host shutdown.
    /// </summary>
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<AppController> _logger;
    /// <summary>
    /// Hub context used to push download progress to the "dashboard" SignalR group.
    /// </summary>
    private readonly IHubContext<DashboardHub> _hub;

    /// <summary>
    /// Base URL of the update server; version.txt, the executable, icon.ico and wwwroot.zip are all
    /// fetched relative to it.
    /// </summary>
    private readonly string _updateUrl;

    public AppController(IHostApplicationLifetime lifetime, ILogger<AppController> logger, IHubContext<DashboardHub> hub, IConfiguration configuration)
    {
        // Read from the "Update:Url" configuration key, with a built-in fallback when the key is
        // absent.
        _updateUrl = configuration["Update:Url"] ?? "http://203.0.113.10:8080";
        _lifetime = lifetime;
        _logger = logger;
        _hub = hub;
    }

    /// <summary>
    /// Проверить версию на удалённом сервере.
    /// </summary>
    [HttpGet("version")]
    public async Task<ActionResult> CheckUpdate()
    {
        // A missing assembly version is treated as 0.0.0, so any parseable remote version above it
        // reports an update.
        var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        string? remoteVersionStr = null;
        bool updateAvailable = false;

        // Any network or HTTP error is swallowed, so the response then carries remoteVersion null
        // and updateAvailable false.
        try
        {
            // A five-second timeout keeps the dashboard request from hanging when the update
            // server is unreachable.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            remoteVersionStr = (await http.GetStringAsync($"{_updateUrl}/version.txt")).Trim();
            // Versions compare component by component, e.g. remote "1.10.0" is greater than
            // current 1.9.0; unparseable text leaves updateAvailable false but is still echoed
            // back as remoteVersion.
            if (Version.TryParse(remoteVersionStr, out var remoteVer) && remoteVer > currentVersion)
                updateAvailable = true;
        }
        catch { }

        return Ok(new
        {
            currentVersion = currentVersion.ToString(3),
            remoteVersion = remoteVersionStr,
            updateAvailable,
            machineName = Environment.MachineName
        });
    }

    /// <summary>
    /// Скачать обновление и перезапустить приложение.
    /// </summary>
    [HttpPost("update")]
    public async Task<ActionResult> ApplyUpdate()
    {
        // The remote version is checked again here, so a POST with no newer version returns
        // success false without touching disk.
        var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

        // Проверяем версию
        string remoteVersionStr;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            remoteVersionStr = (await http.GetStringAsync($"{_updateUrl}/version.txt")).Trim();
            // An equal, older or unparseable remote version aborts with the "no updates" error;
            // both this and a network failure still return HTTP 200 with success false.
            if (!Version.TryParse(remoteVersionStr, out var remoteVer) || remoteVer <= currentVersion)
                return Ok(new { success = false, error = "Нет доступных обновлений" });
        }
        catch (Exception ex)
        {
            return Ok(new { success = false, error = $"Сервер обновлений недоступен: {ex.Message}" });
        }

        // The executable's directory is where the staging folder, batch script, .bak backup and
        // update.log all live.
        var exePath = Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
        var exeDir = Path.GetDirectoryName(exePath)!;
        var updateDir = Path.Combine(exeDir, "update_tmp");

        // A staging folder left by an earlier attempt is deleted recursively so stale files cannot
        // be installed.
        if (Directory.Exists(updateDir))
            Directory.Delete(updateDir, true);
        Directory.CreateDirectory(updateDir);

        // The new executable is staged under a fixed name; the script later moves it onto the
        // current executable path, whatever that file is called.
        var tempExe = Path.Combine(updateDir, "SimMiddleware.Api.exe");
        var tempIcon = Path.Combine(updateDir, "icon.ico");
        var tempWwwroot = Path.Combine(updateDir, "wwwroot.zip");

        try
        {
            // Качаем exe с прогрессом
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                // Stage names sent here ("exe", "wwwroot", "applying", "error") are what dashboard
                // clients receive in UpdateProgress.
                await _hub.SendUpdateProgress("exe", 0, $"Скачиваю v{remoteVersionStr}...");
                _logger.LogInformation("Скачиваю обновление v{Version}...", remoteVersionStr);

                // This client's ten-minute timeout applies to the executable, icon and frontend
                // downloads.
                await DownloadWithProgress(http, $"{_updateUrl}/SimMiddleware.Api.exe", tempExe, "exe");

                var fileSize = new FileInfo(tempExe).Length;
                // Files under 10,000,000 bytes are rejected, e.g. a few-KB error page; the staged
                // file stays in update_tmp and the process keeps running.
                if (fileSize < 10_000_000)
                {
                    await _hub.SendUpdateProgress("error", 0, $"Файл слишком мал ({fileSize / 1024} KB)");
                    return Ok(new { success = false, error = $"Скачанный файл слишком мал ({fileSize} bytes)" });
                }

                _logger.LogInformation("Скачано {Size:F1} MB", fileSize / (1024.0 * 1024));

                // Иконка
                try
                {
                    // The icon is optional: a non-success status or any exception simply leaves no
                    // icon, and the script then skips moving one.
                    using var iconResp = await http.GetAsync($"{_updateUrl}/icon.ico");
                    if (iconResp.IsSuccessStatusCode)
                    {
                        using var ifs = System.IO.File.Create(tempIcon);
                        await iconResp.Content.CopyToAsync(ifs);
                    }
                }
                catch { }

                // wwwroot
                await _hub.SendUpdateProgress("wwwroot", 0, "Скачиваю фронтенд...");
                // A failed frontend download is only logged; the update continues with the
                // executable alone and the current wwwroot stays in place.
                try
                {
                    await DownloadWithProgress(http, $"{_updateUrl}/wwwroot.zip", tempWwwroot, "wwwroot");
                    _logger.LogInformation("Скачана wwwroot.zip ({Size:F0} KB)", new FileInfo(tempWwwroot).Length / 1024.0);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("wwwroot.zip не скачан: {Error}", ex.Message);
                }
            }

            // Применяем
            await _hub.SendUpdateProgress("applying", 95, "Применяю обновление...");

            var exeName = Path.GetFileName(exePath);
            // A zero-length icon counts as absent, so an empty response never overwrites the
            // current icon.
            var iconExists = System.IO.File.Exists(tempIcon) && new FileInfo(tempIcon).Length > 0;
            var iconTarget = Path.Combine(exeDir, "icon.ico");
            // Empty when there is no icon, which leaves a blank line in the script.
            var iconCmd = iconExists ? $"move /Y \"{tempIcon}\" \"{iconTarget}\" >> update.log 2>&1" : "";

            var wwwrootPath = Path.Combine(exeDir, "wwwroot");
            // When the archive exists and is non-empty, the script deletes the current wwwroot,
            // extracts the zip in its place with PowerShell's Expand-Archive and then removes the
            // archive.
            var wwwrootCmd = System.IO.File.Exists(tempWwwroot) && new FileInfo(tempWwwroot).Length > 0
                ? $"if exist \"{tempWwwroot}\" (\n" +
                  $"    echo Распаковка wwwroot... >> update.log\n" +
                  $"    rmdir /S /Q \"{wwwrootPath}\" >nul 2>&1\n" +
                  $"    powershell -NoProfile -Command \"Expand-Archive -Path '{tempWwwroot}' -DestinationPath '{wwwrootPath}' -Force\" >> update.log 2>&1\n" +
                  $"    del \"{tempWwwroot}\" >nul 2>&1\n" +
                  $")"
                : "";

            // The script sits beside the executable and deletes itself at the end through %~f0.
            var batPath = Path.Combine(exeDir, "updater.bat");

            // Order matters: wait 3 s so this response can be sent, force-kill processes with the
            // executable's name, wait 5 s for file locks to clear, rename the old exe to .bak,
            // move the new one in, and restore from .bak if no exe is left. Each branch relaunches
            // with --no-update, and output is appended to update.log.
            System.IO.File.WriteAllText(batPath, $"@echo off\n" +
                $"cd /d \"{exeDir}\"\n" +
                $"echo %date% %time% === Начало обновления v{remoteVersionStr} === >> update.log\n" +
                $"\n" +
                $"timeout /t 3 /nobreak >nul\n" +
                $"taskkill /F /IM \"{exeName}\" >nul 2>&1\n" +
                $"timeout /t 5 /nobreak >nul\n" +
                $"\n" +
                $"if not exist \"{tempExe}\" (\n" +
                $"    echo ОШИБКА: файл обновления не найден: {tempExe} >> update.log\n" +
                $"    start /D \"{exeDir}\" \"\" \"{exePath}\" --no-update\n" +
                $"    goto end\n" +
                $")\n" +
                $"\n" +
                $"move /Y \"{exePath}\" \"{exePath}.bak\" >> update.log 2>&1\n" +
                $"move /Y \"{tempExe}\" \"{exePath}\" >> update.log 2>&1\n" +
                $"\n" +
                $"if not exist \"{exePath}\" (\n" +
                $"    echo ОШИБКА: замена exe не удалась, восстанавливаю из .bak >> update.log\n" +
                $"    move /Y \"{exePath}.bak\" \"{exePath}\" >> update.log 2>&1\n" +
                $"    start /D \"{exeDir}\" \"\" \"{exePath}\" --no-update\n" +
                $"    goto end\n" +
                $")\n" +
                $"\n" +
                $"echo exe обновлён >> update.log\n" +
                $"{iconCmd}\n" +
                $"{wwwrootCmd}\n" +
                $"\n" +
                $"rmdir /S /Q \"{updateDir}\" >nul 2>&1\n" +
                $"\n" +
                $"echo %date% %time% === Запуск v{remoteVersionStr} === >> update.log\n" +
                $"start /D \"{exeDir}\" \"\" \"{exePath}\" --no-update\n" +
                $":end\n" +
                $"del \"%~f0\"");

            // Started without the shell and without a window; as a separate process it keeps
            // running after its own taskkill ends this host.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = batPath,
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });

            _logger.LogInformation("updater.bat запущен, перезапуск...");
            // Stopping is scheduled in the background so the response below still reaches the
            // caller.
            ScheduleExit();

            return Ok(new { success = true, error = $"Обновление до v{remoteVersionStr}, перезапуск..." });
        }
        catch (Exception ex)
        {
            // A failure during download or script creation is logged, sent to dashboard clients
            // and returned in the response; update_tmp is left on disk.
            _logger.LogError(ex, "Ошибка загрузки обновления");
            await _hub.SendUpdateProgress("error", 0, $"Ошибка: {ex.Message}");
            return Ok(new { success = false, error = $"Ошибка загрузки: {ex.Message}" });
        }
    }

    /// <summary>
    /// Скачать файл с прогрессом, отправляя обновления через SignalR.
    /// </summary>
    private async Task DownloadWithProgress(HttpClient client, string url, string destPath, string stage)
    {
        // ResponseHeadersRead lets the body stream to disk in chunks instead of being buffered in
        // memory, which makes per-chunk progress possible.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        // A non-success status throws; ApplyUpdate turns it into an error response for the
        // executable and only a logged warning for wwwroot.
        response.EnsureSuccessStatusCode();

        // Without a Content-Length header totalBytes stays 0 and only the final 100% message is
        // sent.
        var totalBytes = response.Content.Headers.ContentLength ?? 0;
        var buffer = new byte[81920]; // 80KB buffer
        long downloaded = 0;
        int lastReportedPercent = -1;

        using var contentStream = await response.Content.ReadAsStreamAsync();
        using var fileStream = System.IO.File.Create(destPath);

        while (true)
        {
            int bytesRead = await contentStream.ReadAsync(buffer);
            if (bytesRead == 0) break;

            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
            downloaded += bytesRead;

            if (totalBytes > 0)
            {
                // Integer percent; a report goes out only on a multiple of 5 not yet sent, e.g. 5
                // MB of 100 MB gives 5%. A large chunk can skip one, e.g. 14% to 16% sends nothing
                // for 15%.
                var percent = (int)(downloaded * 100 / totalBytes);
                if (percent != lastReportedPercent && percent % 5 == 0) // каждые 5%
                {
                    lastReportedPercent = percent;
                    var mb = downloaded / (1024.0 * 1024.0);
                    var totalMb = totalBytes / (1024.0 * 1024.0);
                    await _hub.SendUpdateProgress(stage, percent, $"{mb:F0} / {totalMb:F0} MB");
                }
            }
        }

        // Sent after the loop whether or not the total size was known.
        await _hub.SendUpdateProgress(stage, 100, "Готово");
    }

    [HttpPost("shutdown")]
    public ActionResult Shutdown()
    {
        // Shutdown only schedules the exit, so success is reported before the process actually
        // stops.
        _logger.LogInformation("Shutdown запрошен из дашборда");
        ScheduleExit();

        return Ok(new { success = true, error = "Приложение завершается" });
    }

    /// <summary>
    /// Перезапуск через скрытый батник — без окна консоли.
    /// </summary>
    [HttpPost("restart")]
    public ActionResult Restart()
    {
        _logger.LogInformation("Restart запрошен из дашборда");

        // Same hidden-script approach as the updater but with no file swaps: wait 2 s, kill by
        // executable name, wait 3 s, relaunch from the same directory without --no-update, then
        // delete the script.
        var exePath = Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
        var exeDir = Path.GetDirectoryName(exePath)!;
        var exeName = Path.GetFileName(exePath);
        var batPath = Path.Combine(exeDir, "restart.bat");

        System.IO.File.WriteAllText(batPath, $"@echo off\n" +
            $"cd /d \"{exeDir}\"\n" +
            $"timeout /t 2 /nobreak >nul\n" +
            $"taskkill /F /IM \"{exeName}\" >nul 2>&1\n" +
            $"timeout /t 3 /nobreak >nul\n" +
            $"start /D \"{exeDir}\" \"\" \"{exePath}\"\n" +
            $"del \"%~f0\"");

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = batPath,
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
        });

        ScheduleExit();

        return Ok(new { success = true, error = "Приложение перезапускается" });
    }

    /// <summary>
    /// The 500 ms delay gives the pending response time to be written; StopApplication then starts
    /// a graceful shutdown, and if the process is still alive 5 s later Environment.Exit(0) ends
    /// it.
    /// </summary>
    private void ScheduleExit()
    {
        // Fire-and-forget: the task is discarded, so the caller never observes exceptions raised
        // inside it.
        _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            _lifetime.StopApplication();
            await Task.Delay(5000);
            Environment.Exit(0);
        });
    }
}
