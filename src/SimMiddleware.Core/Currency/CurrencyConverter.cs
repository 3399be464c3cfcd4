using Microsoft.Extensions.Configuration;

namespace SimMiddleware.Core.Currency;

/// <summary>Курс из настроек: Currency:RubPerUsd (рублей за доллар), читается при каждом вызове.</summary>
public class CurrencyConverter : ICurrencyConverter
{
    private readonly IConfiguration _config;

    public CurrencyConverter(IConfiguration config) { _config = config; }

    public Task<decimal> ConvertRubToUsdAsync(decimal rub)
    {
        var rate = _config.GetValue("Currency:RubPerUsd", 90m);
        // The rate defaults to 90, and a rate ≤ 0 yields 0. Example: 4500 RUB at 90 → 50.0000 USD,
        // rounded to 4 decimals.
        return Task.FromResult(rate > 0 ? Math.Round(rub / rate, 4) : 0m);
    }
}
