/*
 * Holds fixed settings for license checks: the organization, checkout addresses, product and
 * benefit IDs, the API base address, and offline and revalidation periods counted in days.
 */
namespace GeoConverterJP.Services;

/// <summary>Polar（Merchant of Record）によるライセンス照合の設定値。</summary>
public static class PolarConfig
{
    public const string OrganizationId = "REPLACE_WITH_ORGANIZATION_ID";
    public const bool UseSandbox = false;
    public const string CheckoutUrl = "https://buy.polar.sh/REPLACE_WITH_CHECKOUT_LINK";
    public const string TrialCheckoutUrl = "https://buy.polar.sh/REPLACE_WITH_TRIAL_CHECKOUT_LINK";

    /// <summary>年額商品 ID。</summary>
    public const string AnnualProductId = "REPLACE_WITH_ANNUAL_PRODUCT_ID";
    /// <summary>月額商品 ID。</summary>
    public const string MonthlyProductId = "REPLACE_WITH_MONTHLY_PRODUCT_ID";
    /// <summary>トライアル商品 ID。</summary>
    public const string TrialProductId = "REPLACE_WITH_TRIAL_PRODUCT_ID";

    public const int OfflineGraceDays = 14;
    public const int RevalidateDays = 7;

    /// <summary>製品版の特典 ID。</summary>
    public static readonly string[] BenefitIds = ["REPLACE_WITH_BENEFIT_ID"];
    /// <summary>トライアルの特典 ID。</summary>
    public static readonly string[] TrialBenefitIds = ["REPLACE_WITH_TRIAL_BENEFIT_ID"];

    /// <summary>特典 ID が設定されているか。</summary>
    public static bool ProductsConfigured => BenefitIds.Length > 0;
    public static string BaseUrl => "https://api.polar.sh";
    /// <summary>
    /// False while OrganizationId is empty or begins with "REPLACE_"; it checks only the
    /// organization, not the product or benefit IDs.
    /// </summary>
    public static bool IsConfigured =>
        OrganizationId is { Length: > 0 } && !OrganizationId.StartsWith("REPLACE_");
}
