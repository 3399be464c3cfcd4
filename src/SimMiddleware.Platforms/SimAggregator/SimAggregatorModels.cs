/*
 * Request and response shapes for the cloud and phone HTTP APIs, serialized with System.Text.Json.
 * JsonPropertyName pins each camelCase wire name, whatever naming policy the serializer uses.
 * String members start as empty strings and lists start empty, so a serialized request carries ""
 * or [] rather than null for anything left unset. Phone is a JSON number in the cloud requests but
 * a string in the /api/v1 requests.
 */
using System.Text.Json.Serialization;

namespace SimMiddleware.Platforms.SimAggregator;

/// <summary>Устройство в ответе GET /api/devices/{token}/info.</summary>
public class CloudDeviceInfo
{
    /// <summary>
    /// A missing or null "name" in the response deserializes to null.
    /// </summary>
    [JsonPropertyName("name")] public string? Name { get; set; }
}

/// <summary>Запрос POST /api/poolChannels/set: номера порта → канал устройства.</summary>
public class CloudPoolChannelSetRequest
{
    /// <summary>
    /// Starts as an empty list, so callers can add to it without a null check; if nothing is added
    /// it serializes as [].
    /// </summary>
    [JsonPropertyName("numbers")] public List<CloudPoolChannelNumber> Numbers { get; set; } = new();
    [JsonPropertyName("deviceToken")] public string DeviceToken { get; set; } = string.Empty;
    /// <summary>
    /// An unset channel is sent as 0.
    /// </summary>
    [JsonPropertyName("channel")] public int Channel { get; set; }
    [JsonPropertyName("comPort")] public string ComPort { get; set; } = string.Empty;
    [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = string.Empty;
    [JsonPropertyName("deviceMode")] public string DeviceMode { get; set; } = string.Empty;
}

/// <summary>
/// One entry in CloudPoolChannelSetRequest.Numbers.
/// </summary>
public class CloudPoolChannelNumber
{
    /// <summary>
    /// A long holds digits only, so a leading "+" or leading zeros in a phone number cannot be
    /// carried here.
    /// </summary>
    [JsonPropertyName("phone")] public long Phone { get; set; }
    [JsonPropertyName("country")] public string Country { get; set; } = string.Empty;
    [JsonPropertyName("carrier")] public string Carrier { get; set; } = string.Empty;
    [JsonPropertyName("iccid")] public string Iccid { get; set; } = string.Empty;
}

/// <summary>Запрос POST /api/messages/store: входящее SMS в облако.</summary>
public class CloudStoreMessageRequest
{
    [JsonPropertyName("phone")] public long Phone { get; set; }
    [JsonPropertyName("sender")] public string Sender { get; set; } = string.Empty;
    [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;
    [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    [JsonPropertyName("country")] public string Country { get; set; } = string.Empty;
}

/// <summary>Запрос POST /api/v1/phone/channel.</summary>
public class SetPoolChannelRequest
{
    /// <summary>
    /// Unlike the cloud requests, the phone goes as a JSON string, so its text is sent unchanged.
    /// </summary>
    [JsonPropertyName("phone")] public string Phone { get; set; } = string.Empty;
    [JsonPropertyName("channel")] public int Channel { get; set; }
}

/// <summary>Запрос POST /api/v1/phone/balance.</summary>
public class SetBalanceRequest
{
    [JsonPropertyName("phone")] public string Phone { get; set; } = string.Empty;
    /// <summary>
    /// The balance is sent as a quoted string, not a JSON number.
    /// </summary>
    [JsonPropertyName("balance")] public string Balance { get; set; } = string.Empty;
}

/// <summary>Запрос POST /api/v1/phone/setting.</summary>
public class SetPhoneSettingRequest
{
    [JsonPropertyName("phone")] public string Phone { get; set; } = string.Empty;
    [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
    [JsonPropertyName("value")] public string Value { get; set; } = string.Empty;
}
