/*
 * Supplies the domain's exception types, a currency-tagged money value and a chained SHA-256
 * helper. Money arithmetic throws PlumberDomainException when currencies differ, and StableHash
 * mixes a previous hash into each new one.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace Plumber.Domain;

public class PlumberDomainException : InvalidOperationException
{
    public PlumberDomainException(string message) : base(message) { }
}

public sealed class InsufficientInventoryException : PlumberDomainException
{
    public InsufficientInventoryException(string message) : base(message) { }
}

public sealed class ExpiredInventoryException : PlumberDomainException
{
    public ExpiredInventoryException(string message) : base(message) { }
}

/// <summary>Simple Somoni-first money value.</summary>
public readonly record struct Money(decimal Amount, string Currency)
{
    public const string DefaultCurrency = "TJS";

    public static Money Zero(string currency = DefaultCurrency) => new(0m, currency);
    public static Money Somoni(decimal amount) => new(amount, DefaultCurrency);

    public Money Add(Money other)
    {
        EnsureSameCurrency(other);
        return this with { Amount = Amount + other.Amount };
    }

    public Money Subtract(Money other)
    {
        EnsureSameCurrency(other);
        return this with { Amount = Amount - other.Amount };
    }

    /// <summary>
    /// Only Multiply rounds, and decimal.Round uses banker's rounding: 2.345 becomes 2.34 while
    /// 2.355 becomes 2.36.
    /// </summary>
    public Money Multiply(decimal factor) => this with { Amount = decimal.Round(Amount * factor, 2) };

    private void EnsureSameCurrency(Money other)
    {
        // The comparison is ordinal and ignores case, so TJS and tjs combine, and the result keeps
        // this instance's currency spelling.
        if (!string.Equals(Currency, other.Currency, StringComparison.OrdinalIgnoreCase))
            throw new PlumberDomainException($"Currency mismatch: {Currency} vs {other.Currency}.");
    }

    /// <summary>
    /// Invariant culture keeps a dot as the separator, so 12.5 TJS prints as "12.50 TJS".
    /// </summary>
    public override string ToString() => $"{Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} {Currency}";
}

public static class StableHash
{
    public static string Sha256(object value, string? previousHash = null)
    {
        // The JSON is compact and camelCase, so the hashed text carries no whitespace.
        var json = JsonSerializer.Serialize(value, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        });
        // A null previous hash becomes empty, so the input still starts with "|", and chaining
        // makes each hash depend on the one before.
        var input = (previousHash ?? string.Empty) + "|" + json;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }
}
