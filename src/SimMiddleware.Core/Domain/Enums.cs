namespace SimMiddleware.Core.Domain;

/// <summary>Состояние SIM-карты (номера).</summary>
public enum NumberState
{
    /// <summary>
    /// If stored as integers, inserting or reordering members shifts existing stored values.
    /// </summary>
    Inactive,
    Fresh,
    Ready,
    Published,
    Locked,
    InUse,
    Received,
    Active,
    Busy,
    Failed,
    Banned
}

/// <summary>Статус входящего SMS.</summary>
public enum SmsStatus
{
    /// <summary>
    /// The outbox retries only Received messages and moves them to Sent or Failed.
    /// </summary>
    Received,
    Routed,
    Sent,
    Failed
}

/// <summary>Статус заказа платформы.</summary>
public enum OrderStatus
{
    Active,
    Completed,
    Cancelled
}
