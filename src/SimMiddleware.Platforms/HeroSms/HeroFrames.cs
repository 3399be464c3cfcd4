using System.Net.WebSockets;

namespace SimMiddleware.Platforms.HeroSms;

/// <summary>Кадры HeroSMS: один бинарный кадр WebSocket = gzip одного сообщения MessagePack.</summary>
public static class HeroFrames
{
    /// <summary>Отправить сообщение одним кадром.</summary>
    public static Task SendAsync(WebSocket ws, MsgPackWriter message, CancellationToken ct) =>
        ws.SendAsync(HeroProtocol.GzipCompress(message.ToArray()), WebSocketMessageType.Binary, true, ct);

    /// <summary>Следующий кадр целиком (ещё сжатый); null — собеседник закрывает соединение.</summary>
    public static async Task<byte[]?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        // This is only the chunk size: a message of any length is assembled from several reads.
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, ct);
            frame.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // A Close frame yields null, and any body it carries is discarded.
        return result.MessageType == WebSocketMessageType.Close ? null : frame.ToArray();
    }
}
