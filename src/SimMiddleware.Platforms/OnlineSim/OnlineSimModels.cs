using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimMiddleware.Platforms.OnlineSim;

/// <summary>
/// Данные входящего события update_number от OnlineSIM сервера.
/// Сервер шлёт это как при назначении номера (service != null),
/// так и при изменении статуса (service == null, order_id == null).
/// </summary>
public class UpdateNumberEvent
{
    /// <summary>
    /// System.Text.Json leaves this null despite the non-nullable type when "number" is absent.
    /// </summary>
    [JsonPropertyName("number")]
    public string Number { get; set; }

    /// <summary>
    /// A null here is what tells a status change apart from a number assignment.
    /// </summary>
    [JsonPropertyName("service")]
    public string? Service { get; set; }

    /// <summary>
    /// Typed as long and nullable because status-change events carry no order_id; GetNumberCallback
    /// gets order_id as a string, so matching the two needs a conversion.
    /// </summary>
    [JsonPropertyName("order_id")]
    public long? OrderId { get; set; }

    [JsonPropertyName("status")]
    public int? Status { get; set; }

    [JsonPropertyName("port_id")]
    public string PortId { get; set; }

    [JsonPropertyName("country_id")]
    public int? CountryId { get; set; }
}

/// <summary>
/// The commission is Sum minus Income, e.g. sum 100 and income 85 leave 15.
/// </summary>
public class BoughtServiceEvent
{
    /// <summary>Прибыль после комиссии (₽)</summary>
    [JsonPropertyName("income")]
    public decimal Income { get; set; }

    /// <summary>Сервис, на который зарегистрирован номер (например "wa")</summary>
    [JsonPropertyName("service")]
    public string Service { get; set; }

    /// <summary>Полная стоимость аренды (₽)</summary>
    [JsonPropertyName("sum")]
    public decimal Sum { get; set; }

    /// <summary>Сам номер телефона</summary>
    [JsonPropertyName("number")]
    public string Number { get; set; }
}

/// <summary>Ответ GET /api/auth/me</summary>
public class AuthMeResponse
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("balance")]
    public AuthBalance Balance { get; set; }

    [JsonPropertyName("group")]
    public int Group { get; set; }
}

public class AuthBalance
{
    /// <summary>Доступная прибыль для вывода (₽)</summary>
    [JsonPropertyName("income")]
    public decimal Income { get; set; }

    /// <summary>Общая прибыль за всё время (₽)</summary>
    [JsonPropertyName("sum")]
    public decimal Sum { get; set; }
}

/// <summary>Callback при запросе номера от сервера</summary>
public class GetNumberCallback
{
    /// <summary>Запрошенный сервис (например "wa", "tg")</summary>
    [JsonPropertyName("service")]
    public string Service { get; set; }

    /// <summary>ID заказа</summary>
    [JsonPropertyName("order_id")]
    public string OrderId { get; set; }

    /// <summary>Если сервер просит конкретный номер</summary>
    [JsonPropertyName("number")]
    public string Number { get; set; } = string.Empty;
}
