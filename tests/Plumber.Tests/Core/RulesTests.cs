/*
 * Checks licensing, promo and finance rules on small fixed inputs. Each test builds one value,
 * calls the rule and asserts the outcome; for licence tokens it also asserts the exact error text.
 */
using System.Security.Cryptography;
using Plumber.Domain;
using Plumber.Domain.Billing;
using Plumber.Domain.Finance;
using Plumber.Licensing;

namespace Plumber.Tests.Core;

public class RulesTests
{
    /// <summary>
    /// Builds an active "business" entitlement whose expiry and offline-grace ends are set
    /// separately, so one of them can lie in the past while the other stays valid.
    /// </summary>
    private static LicenseEntitlement Entitlement(DateTimeOffset validUntil, DateTimeOffset offlineUntil) =>
        new(Guid.NewGuid(), Guid.NewGuid(), null, "business", SubscriptionStatus.Active, validUntil, offlineUntil, "pc-1", ["pos"]);

    [Fact]
    public void HmacTokenIsCheckedForSignatureAndExpiry()
    {
        var now = DateTimeOffset.UtcNow;
        var signer = new EntitlementSigner("shop-secret");
        var token = signer.Sign(Entitlement(now.AddDays(30), now.AddDays(7)));

        Assert.True(signer.TryValidate(token, now, out var entitlement, out _));
        Assert.Equal("business", entitlement!.PlanCode);

        Assert.False(new EntitlementSigner("other-secret").TryValidate(token, now, out _, out var wrongKey));
        Assert.Equal("License signature is invalid.", wrongKey);
        // Changing only the first character is enough for validation to fail under the same key.
        var tampered = "x" + token[1..];
        Assert.False(signer.TryValidate(tampered, now, out _, out _));
        Assert.False(signer.TryValidate("no-dot", now, out _, out var format));
        Assert.Equal("License token format is invalid.", format);

        Assert.False(signer.TryValidate(signer.Sign(Entitlement(now.AddDays(-1), now.AddDays(7))), now, out _, out var expired));
        Assert.Equal("License entitlement expired.", expired);
        Assert.False(signer.TryValidate(signer.Sign(Entitlement(now.AddDays(30), now.AddDays(-1))), now, out _, out var offline));
        Assert.Equal("License offline grace expired.", offline);
    }

    [Fact]
    public void SecondFormatTokenFromAForeignKeyIsRefused()
    {
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signer = new EntitlementSigner("shop-secret", Convert.ToBase64String(foreignKey.ExportPkcs8PrivateKey()));
        var now = DateTimeOffset.UtcNow;
        // This signer is given a freshly generated P-256 key and produces a "2."-prefixed token,
        // yet the assertions show it refuses that token as wrongly signed.
        var token = signer.Sign(Entitlement(now.AddDays(30), now.AddDays(7)));

        Assert.StartsWith("2.", token);
        Assert.False(signer.TryValidate(token, now, out _, out var error));
        Assert.Equal("License signature is invalid.", error);
    }

    [Fact]
    public void PromoCodeRedeemsWhileActiveUnexpiredAndUnderItsLimit()
    {
        var now = DateTimeOffset.UtcNow;
        var promo = new PromoCode(Guid.NewGuid(), "SPRING", "Весна", PromoCodeKind.PercentDiscount, false, null, null, 10m,
            Money.Zero(), 0, 0, null, 2, 1, now.AddDays(1), true, now);
        // With a limit of 2 and 1 already used, the code redeems now. The expiry moment itself is
        // refused, and so is a count that reaches the limit, while MaxRedemptions 0 lets any count
        // through.
        Assert.True(promo.CanRedeem(now));
        Assert.False(promo.CanRedeem(now.AddDays(1)));
        Assert.False((promo with { RedeemedCount = 2 }).CanRedeem(now));
        Assert.True((promo with { MaxRedemptions = 0, RedeemedCount = 99 }).CanRedeem(now));
        Assert.False((promo with { IsActive = false }).CanRedeem(now));
    }

    [Fact]
    public void FinanceSummaryNetAddsIncomeAndTakesCostAndExpense()
    {
        var summary = new FinanceSummary(Money.Somoni(1000), Money.Somoni(600), Money.Somoni(50), Money.Somoni(30));
        // Gross is 1000 − 600 = 400; Net adds the third amount and takes the fourth, 400 + 50 − 30
        // = 420.
        Assert.Equal(420m, summary.Net.Amount);
        Assert.Equal(400m, summary.GrossProfit.Amount);
    }
}
