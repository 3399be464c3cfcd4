namespace SimMiddleware.Core.Currency;

/// <summary>Конвертация рублей (OnlineSIM) в доллары.</summary>
public interface ICurrencyConverter
{
    /// <summary>
    /// The shown implementation returns 0 when the configured rate is not positive.
    /// </summary>
    Task<decimal> ConvertRubToUsdAsync(decimal rub);
}
