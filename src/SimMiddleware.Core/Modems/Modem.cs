/*
 * Drives one GSM modem over a serial port at 115200 baud. A background read loop splits incoming
 * bytes into lines and routes each one under _sync. A line goes to the active prefix listener
 * (USSD or SMS replies), to the SmsIndicated event for +CMTI, or into the buffer of the command in
 * flight until a final OK or error code completes it. SendAsync runs commands one at a time
 * through a one-slot semaphore. Commands only complete while the read loop runs, and OpenAsync
 * starts it. The phone number comes from +CNUM at startup, or later from SIM memory, USSD or an
 * SMS request, parsed through AtParser and OperatorTable.
 */
using System.IO.Ports;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SimMiddleware.Core.Parsers;

namespace SimMiddleware.Core.Modems;

/// <summary>
/// GSM-модем на одном последовательном порту. Команды идут строго по одной (семафор),
/// ответ собирается до OK / ERROR / +CMS ERROR / +CME ERROR или таймаута;
/// незапрошенные +CMTI поднимают событие SmsIndicated.
/// </summary>
public sealed class Modem : IAsyncDisposable
{
    private const int CommandTimeoutMs = 5000;
    /// <summary>
    /// A USSD reply arrives as a separate +CUSD line after the command's OK, so it gets its own
    /// longer wait.
    /// </summary>
    private const int UssdReplyTimeoutMs = 20000;

    private readonly SerialPort _port;
    private readonly ILogger _logger;
    /// <summary>
    /// Only one command may run at a time, because the per-command state below holds a single slot
    /// and overlapping commands would mix their replies.
    /// </summary>
    private readonly SemaphoreSlim _commandLock = new(1, 1);
    /// <summary>
    /// Cancelled on dispose to stop the read loop and abort pending writes.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly object _sync = new();
    private Task? _readLoop;
    /// <summary>
    /// 0 or 1, swapped atomically so the body of DisposeAsync runs once.
    /// </summary>
    private int _disposed;

    // Состояние текущей команды и подписки на незапрошенные строки (под _sync)
    private List<string>? _responseLines;
    /// <summary>
    /// Set to true on OK and to false on ERROR, +CMS ERROR or +CME ERROR.
    /// </summary>
    private TaskCompletionSource<bool>? _responseDone;
    private TaskCompletionSource? _prompt;
    /// <summary>
    /// While set, lines starting with this prefix go to _listener instead of command handling; only
    /// one prefix can be active at a time.
    /// </summary>
    private string? _listenPrefix;
    private Channel<string>? _listener;

    public Modem(string comPort, ILogger logger)
    {
        ComPort = comPort;
        _logger = logger;
        _port = new SerialPort(comPort, 115200);
    }

    public string ComPort { get; }
    public ModemInfo? Info { get; private set; }
    /// <summary>Сколько USSD-запросов (вызовов RequestPhoneVia…UssdAsync) не дали номера.</summary>
    public int UssdFailCount { get; private set; }

    /// <summary>Новое SMS в памяти SIM (+CMTI).</summary>
    public event Action<SmsIndication>? SmsIndicated;

    /// <summary>Открыть порт и проверить, что модем отвечает OK на AT.</summary>
    public async Task<bool> OpenAsync(CancellationToken ct)
    {
        try
        {
            // If the port is busy or missing, this returns false without starting the read loop.
            _port.Open();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[{Port}] Не удалось открыть порт: {Error}", ComPort, ex.Message);
            return false;
        }

        // The read loop must be running before the first AT, since replies only arrive through it.
        _readLoop = Task.Run(ReadLoopAsync);
        // Up to three probes of 1.5 s each, so a silent port costs about 4.5 s; cancellation is
        // checked only between probes.
        for (var attempt = 0; attempt < 3 && !ct.IsCancellationRequested; attempt++)
        {
            if (await SendAsync("AT", 1500) != null) return true;
        }
        return false;
    }

    /// <summary>Инициализация: AT, эхо выкл., IMEI, IMSI, ICCID, номер, оператор, сигнал, PDU-режим, +CMTI.</summary>
    public async Task<ModemInfo?> InitializeAsync(CancellationToken ct)
    {
        if (!await OpenAsync(ct)) return null;

        // With echo off, the command text stays out of the collected response lines.
        await SendAsync("ATE0");
        // Digit runs are bounded on both sides: IMEI 14–17, IMSI 14–15, ICCID 18–20 digits; a
        // failed command yields null.
        var imei = AtParser.FirstDigits(await SendAsync("AT+CGSN"), 14, 17);
        var imsi = AtParser.FirstDigits(await SendAsync("AT+CIMI"), 14, 15);
        var iccid = AtParser.FirstDigits(await SendAsync("AT+CCID"), 18, 20);
        var phone = AtParser.FindPhone(await SendAsync("AT+CNUM"), imsi);
        // Format 3,0 asks for the long alphanumeric operator name, so AT+COPS? returns a quoted
        // name; if it doesn't, the table name and then "Unknown" are used.
        await SendAsync("AT+COPS=3,0");
        var op = AtParser.ParseOperatorName(await SendAsync("AT+COPS?"))
            ?? OperatorTable.Find(imsi)?.Name ?? "Unknown";
        var signal = AtParser.ParseSignalDbm(await SendAsync("AT+CSQ"));

        // PDU mode and +CMTI reports (new SMS stored, slot index reported) are needed for SMS
        // handling; if CMGF fails, CNMI is not sent, and the modem is still returned with only a
        // warning.
        if (await SendAsync("AT+CMGF=0") == null || await SendAsync("AT+CNMI=2,1,0,0,0") == null)
            _logger.LogWarning("[{Port}] Модем не принял PDU-режим или уведомления о SMS", ComPort);

        Info = new ModemInfo
        {
            ComPort = ComPort, Imei = imei, Imsi = imsi, Iccid = iccid, Phone = phone,
            Operator = op, Country = OperatorTable.CountryIso(imsi), SignalDbm = signal
        };
        _logger.LogInformation("[{Port}] Модем готов: IMSI {Imsi}, {Operator}, номер {Phone}, сигнал {Signal} дБм",
            ComPort, imsi, op, phone ?? "неизвестен", signal);
        return Info;
    }

    /// <summary>Прочитать SMS (AT+CMGR): сырой текст ответа с PDU; null — ошибка.</summary>
    public Task<string?> ReadSmsAsync(int index) => SendAsync($"AT+CMGR={index}");

    /// <summary>Удалить SMS из памяти SIM (AT+CMGD).</summary>
    public Task<string?> DeleteSmsAsync(int index) => SendAsync($"AT+CMGD={index}");

    /// <summary>Номер из телефонной книги собственных номеров SIM (AT+CPBS="ON", AT+CPBR).</summary>
    public async Task<string?> ReadPhoneFromSimMemoryAsync()
    {
        // The own-numbers phonebook must be selected before entries 1 to 5 are read.
        if (await SendAsync("AT+CPBS=\"ON\"") == null) return null;
        return AtParser.FindPhone(await SendAsync("AT+CPBR=1,5"), Info?.Imsi);
    }

    /// <summary>Номер через основной USSD-код оператора (по IMSI), до attempts попыток.</summary>
    public Task<string?> RequestPhoneViaUssdAsync(string imsi, string op, int attempts, int delayMs) =>
        UssdAttemptsAsync(OperatorTable.Find(imsi)?.Ussd, imsi, op, attempts, delayMs);

    /// <summary>Номер через альтернативный USSD-код оператора, одна попытка.</summary>
    public Task<string?> RequestPhoneViaAlternativeUssdAsync(string imsi, string op) =>
        UssdAttemptsAsync(OperatorTable.Find(imsi)?.AltUssd, imsi, op, 1, 0);

    /// <summary>
    /// Номер через SMS-запрос на короткий номер оператора. Пока ждём ответ, +CMTI этого модема
    /// читает сам запрос: ответ оператора удаляется из памяти SIM, прочие SMS после ответа передаются воркеру
    /// (SmsIndicated), когда номер модема уже известен.
    /// </summary>
    public async Task<string?> RequestPhoneViaSmsAsync(string imsi, string op, int timeoutSeconds)
    {
        if (OperatorTable.Find(imsi) is not { } codes)
        {
            _logger.LogDebug("[{Port}] SMS-запрос: нет кодов для {Operator} (IMSI {Imsi})", ComPort, op, imsi);
            return null;
        }

        // One deadline covers both sending the request and waiting for the reply.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        // The listener is registered before sending, so a +CMTI that arrives early goes to this
        // channel and not to SmsIndicated.
        var indications = Listen("+CMTI:");
        var others = new List<int>();
        try
        {
            var (pdu, length) = PduCodec.EncodeSmsSubmit(codes.SmsNumber, codes.SmsText);
            // The 30 s timeout applies both to the '>' prompt and to the final code after the PDU.
            if (await SendAsync($"AT+CMGS={length}", 30000, pdu) == null)
            {
                _logger.LogWarning("[{Port}] SMS-запрос на {Number} не отправлен", ComPort, codes.SmsNumber);
                return null;
            }

            // The loop ends when the deadline passes: NextLineAsync returns null once the
            // remaining time is zero or less, or when the wait runs out.
            while (await NextLineAsync(indications, deadline - DateTime.UtcNow) is { } line)
            {
                if (AtParser.ParseCmtiIndex(line) is not { } index) continue;
                // Each line of the +CMGR response is tried as a PDU, and the first one that
                // decodes is used.
                var sms = (await ReadSmsAsync(index))?.Split('\n')
                    .Select(l => PduCodec.DecodeSmsDeliver(l)).FirstOrDefault(s => s != null);
                // The sender is compared to the short number without its leading '+'; a mismatch
                // or an undecodable message is kept to be raised later as an ordinary SMS.
                if (sms?.Sender.TrimStart('+') != codes.SmsNumber)
                {
                    others.Add(index);
                    continue;
                }

                // The operator's reply is deleted so it is never handled as a regular incoming
                // SMS.
                await DeleteSmsAsync(index);
                var phone = AtParser.FindPhone(sms.Text, imsi);
                // ??= keeps a phone that is already known.
                if (Info != null) Info.Phone ??= phone;
                return phone;
            }
            return null;
        }
        finally
        {
            // The listener is removed first so new +CMTI lines reach the event again; the saved
            // slots are then raised on the thread pool, whether a phone was found or not.
            StopListening();
            foreach (var index in others)
                _ = Task.Run(() => SmsIndicated?.Invoke(new SmsIndication(index)));
        }
    }

    private async Task<string?> UssdAttemptsAsync(string? code, string imsi, string op, int attempts, int delayMs)
    {
        if (code == null)
        {
            _logger.LogDebug("[{Port}] USSD: нет кода для {Operator} (IMSI {Imsi})", ComPort, op, imsi);
            return null;
        }

        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            // A fresh listener is made for each attempt, before sending, so the +CUSD that follows
            // the OK is captured.
            var replies = Listen("+CUSD:");
            try
            {
                // The code is sent with data coding scheme 15; after OK this waits up to 20 s for
                // +CUSD, and a missing or numberless reply fails the attempt.
                if (await SendAsync($"AT+CUSD=1,\"{code}\",15", 10000) != null
                    && AtParser.FindPhone(await NextLineAsync(replies, TimeSpan.FromMilliseconds(UssdReplyTimeoutMs)), imsi) is { } phone)
                    return phone;
            }
            finally
            {
                StopListening();
            }

            _logger.LogDebug("[{Port}] USSD {Code} ({Operator}): попытка {Attempt}/{Attempts} без номера",
                ComPort, code, op, attempt, attempts);
            // The delay runs only between attempts: with 3 attempts, at most two delays.
            if (attempt < attempts) await Task.Delay(delayMs);
        }
        // Counted once per failed call, not once per attempt.
        UssdFailCount++;
        return null;
    }

    /// <summary>
    /// Отправить команду и дождаться итогового кода. payload (для AT+CMGS) отправляется после приглашения "&gt;"
    /// с Ctrl-Z. Возвращает строки ответа без итогового OK; null — ошибка или таймаут.
    /// </summary>
    private async Task<string?> SendAsync(string command, int timeoutMs = CommandTimeoutMs, string? payload = null)
    {
        await _commandLock.WaitAsync();
        try
        {
            var lines = new List<string>();
            // Continuations run asynchronously so awaiting code never runs inline on the read loop
            // while it holds _sync.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var prompt = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sync)
            {
                _responseLines = lines;
                _responseDone = done;
                // The prompt is only exposed for payload commands, so a stray '>' at other times
                // is ignored.
                _prompt = payload == null ? null : prompt;
            }

            await WriteAsync(command + "\r");
            if (payload != null)
            {
                // The prompt wait and the final-code wait each use the full timeoutMs, so a
                // payload command can take up to twice that.
                if (await Task.WhenAny(prompt.Task, Task.Delay(timeoutMs)) != prompt.Task)
                {
                    await WriteAsync("\u001B"); // отмена ввода
                    return null;
                }
                // Ctrl-Z ends PDU input and submits the message.
                await WriteAsync(payload + "\u001A");
            }

            if (await Task.WhenAny(done.Task, Task.Delay(timeoutMs)) != done.Task)
            {
                _logger.LogDebug("[{Port}] Таймаут команды {Command}", ComPort, command);
                return null;
            }
            // OK with no data lines returns an empty string rather than null, which is how
            // OpenAsync tells a bare "OK" from a failure.
            return done.Task.Result ? string.Join("\r\n", lines) : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException)
        {
            _logger.LogDebug("[{Port}] Ошибка команды {Command}: {Error}", ComPort, command, ex.Message);
            return null;
        }
        finally
        {
            // Once this state is cleared, a late final code for a timed-out command is dropped as
            // a line outside any command.
            lock (_sync)
            {
                _responseLines = null;
                _responseDone = null;
                _prompt = null;
            }
            _commandLock.Release();
        }
    }

    private async Task WriteAsync(string text)
    {
        // Latin1 maps each char to exactly one byte.
        var bytes = Encoding.Latin1.GetBytes(text);
        await _port.BaseStream.WriteAsync(bytes, _cts.Token);
        await _port.BaseStream.FlushAsync(_cts.Token);
    }

    private async Task ReadLoopAsync()
    {
        var buffer = new byte[1024];
        var line = new StringBuilder();
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var count = await _port.BaseStream.ReadAsync(buffer, _cts.Token);
                // A read of zero bytes means the stream ended, so the loop exits.
                if (count == 0) break;

                foreach (var ch in Encoding.Latin1.GetString(buffer, 0, count))
                {
                    // CR and LF both end a line; the empty line between CR and LF is skipped.
                    if (ch is not ('\r' or '\n')) { line.Append(ch); continue; }
                    if (line.Length > 0) HandleLine(line.ToString());
                    line.Clear();
                }

                // The '>' prompt comes without a line terminator, so it is detected on the pending
                // partial line after each chunk.
                if (line.Length > 0 && line[0] == '>')
                {
                    line.Clear();
                    lock (_sync) _prompt?.TrySetResult();
                }
            }
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            _logger.LogWarning("[{Port}] Чтение порта остановлено: {Error}", ComPort, ex.Message);
        }
        catch (Exception)
        {
            // порт закрывается
        }
    }

    private void HandleLine(string line)
    {
        lock (_sync)
        {
            // Order matters: the active listener takes precedence, then +CMTI, then the command in
            // flight.
            if (_listenPrefix != null && line.StartsWith(_listenPrefix))
            {
                _listener!.Writer.TryWrite(line);
                return;
            }

            if (line.StartsWith("+CMTI:"))
            {
                if (AtParser.ParseCmtiIndex(line) is { } index)
                    _ = Task.Run(() => SmsIndicated?.Invoke(new SmsIndication(index)));
                return;
            }

            if (_responseLines == null) return; // незапрошенная строка вне команды

            if (line is "OK" or "ERROR" || line.StartsWith("+CMS ERROR") || line.StartsWith("+CME ERROR"))
                _responseDone!.TrySetResult(line == "OK");
            else
                _responseLines.Add(line);
        }
    }

    private ChannelReader<string> Listen(string prefix)
    {
        // Unbounded, so TryWrite under the lock never fails or blocks.
        var channel = Channel.CreateUnbounded<string>();
        lock (_sync)
        {
            _listenPrefix = prefix;
            _listener = channel;
        }
        return channel.Reader;
    }

    private void StopListening()
    {
        lock (_sync)
        {
            _listenPrefix = null;
            _listener = null;
        }
    }

    private static async Task<string?> NextLineAsync(ChannelReader<string> reader, TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero) return null;
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            return await reader.ReadAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        // Cancelling before Close lets the read loop end through its quiet catch; the loop is
        // awaited before the port is disposed.
        _cts.Cancel();
        try
        {
            _port.Close();
            if (_readLoop != null) await _readLoop;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("[{Port}] Ошибка закрытия порта: {Error}", ComPort, ex.Message);
        }
        _port.Dispose();
        _cts.Dispose();
    }
}
