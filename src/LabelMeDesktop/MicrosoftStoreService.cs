/*
 * Wraps the Windows Store API for a WPF window: it loads the plans on sale, starts purchases and
 * links Store entitlements to a signed-in homepage account. Each public method calls EnsureContext
 * before its Store calls, so one StoreContext is reused per owner window handle. A product becomes
 * a plan only when its resolved plan code is a key of ExpectedPlans, which supplies the name,
 * month count and reference price. Purchase and link errors come back as outcome records with
 * user-facing messages, and IsStoreAvailable records whether the last plan load reached the Store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Windows.Services.Store;
using WinRT.Interop;

namespace LabelMeDesktop;

public sealed class MicrosoftStoreService
{
    /// <summary>
    /// Keys match case-insensitively, so a Store code of "LabelCraft-3M" still finds the 3-month
    /// entry; the price is a reference figure used for Description and as a fallback display price.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Name, int Months, int ExpectedPriceKrw)> ExpectedPlans =
        new Dictionary<string, (string, int, int)>(StringComparer.OrdinalIgnoreCase)
        {
            ["labelcraft-3m"] = ("3개월 이용권", 3, 12000),
            ["labelcraft-6m"] = ("6개월 이용권", 6, 20000),
            ["labelcraft-12m"] = ("12개월 이용권", 12, 36000),
            ["labelcraft-24m"] = ("24개월 이용권", 24, 60000)
        };

    /// <summary>
    /// The context is cached with the handle it was initialized for; a call with a different owner
    /// window builds a new one.
    /// </summary>
    private StoreContext? _context;
    private nint _ownerHandle;

    public bool IsStoreAvailable { get; private set; }

    public async Task<IReadOnlyList<StorePlan>> LoadPlansAsync(Window owner)
    {
        EnsureContext(owner);
        try
        {
            var result = await _context!
                .GetAssociatedStoreProductsAsync(new[] { "Durable" });
            if (result.ExtendedError is not null)
            {
                // Rethrowing the extended error as a COMException sends it to the catch below,
                // which reports the Store as unavailable and returns no plans.
                throw new COMException(result.ExtendedError.Message, result.ExtendedError.HResult);
            }

            var plans = new List<StorePlan>();
            foreach (var product in result.Products.Values)
            {
                // A subscription SKU is preferred over the first SKU; a product with no SKUs is
                // skipped.
                var sku = product.Skus.FirstOrDefault(x => x.IsSubscription) ?? product.Skus.FirstOrDefault();
                if (sku is null)
                {
                    continue;
                }

                var planCode = ResolvePlanCode(product, sku);
                // An empty or unknown plan code drops the product.
                if (!ExpectedPlans.TryGetValue(planCode, out var expected))
                {
                    continue;
                }

                plans.Add(new StorePlan(
                    planCode,
                    expected.Name,
                    expected.Months,
                    expected.ExpectedPriceKrw,
                    sku.Price.FormattedPrice,
                    product.StoreId,
                    sku.IsInUserCollection));
            }

            IsStoreAvailable = true;
            // Ordered by month count, so plans list as 3, 6, 12, 24.
            return plans.OrderBy(x => x.Months).ToArray();
        }
        catch (Exception ex) when (IsStoreUnavailable(ex))
        {
            IsStoreAvailable = false;
            return Array.Empty<StorePlan>();
        }
    }

    public async Task<StorePurchaseOutcome> PurchaseAsync(Window owner, StorePlan plan)
    {
        EnsureContext(owner);
        try
        {
            var result = await _context!.RequestPurchaseAsync(plan.StoreId);
            // AlreadyPurchased counts as a success, so re-buying an owned plan is not reported as
            // an error.
            return result.Status switch
            {
                StorePurchaseStatus.Succeeded => StorePurchaseOutcome.Success("결제가 완료되었습니다."),
                StorePurchaseStatus.AlreadyPurchased => StorePurchaseOutcome.Success("이미 활성화된 이용권입니다."),
                StorePurchaseStatus.NotPurchased => StorePurchaseOutcome.Failure("결제가 취소되었습니다."),
                StorePurchaseStatus.NetworkError => StorePurchaseOutcome.Failure("Microsoft Store 네트워크에 연결할 수 없습니다."),
                StorePurchaseStatus.ServerError => StorePurchaseOutcome.Failure("Microsoft Store에서 결제를 처리하지 못했습니다."),
                _ => StorePurchaseOutcome.Failure("결제를 완료하지 못했습니다.")
            };
        }
        catch (Exception ex)
        {
            // Any exception becomes a failure outcome instead of propagating.
            return StorePurchaseOutcome.Failure(FriendlyStoreError(ex));
        }
    }

    public async Task<StoreLinkOutcome> SyncWithHomepageAccountAsync(
        Window owner,
        DatabaseSessionService accountService)
    {
        // Login is checked before any Store work, since linking needs the account's service
        // ticket.
        if (!accountService.IsAuthenticated)
        {
            return StoreLinkOutcome.Failure("Microsoft Store 이용권을 연결하려면 먼저 홈페이지 계정으로 로그인해 주세요.");
        }

        EnsureContext(owner);
        var serviceTicketResult = await accountService.GetStoreServiceTicketAsync();
        if (!serviceTicketResult.Succeeded)
        {
            return StoreLinkOutcome.Failure(serviceTicketResult.Message);
        }

        try
        {
            // The ticket and publisher user id from the account service are exchanged for a
            // collections id, which the account service then links.
            var collectionsId = await _context!.GetCustomerCollectionsIdAsync(
                serviceTicketResult.ServiceTicket,
                serviceTicketResult.PublisherUserId);
            if (string.IsNullOrWhiteSpace(collectionsId))
            {
                return StoreLinkOutcome.Failure("Microsoft Store 사용자 확인 정보를 받지 못했습니다.");
            }

            return await accountService.LinkStoreEntitlementAsync(collectionsId);
        }
        catch (Exception ex)
        {
            return StoreLinkOutcome.Failure(FriendlyStoreError(ex));
        }
    }

    private void EnsureContext(Window owner)
    {
        // EnsureHandle creates the HWND if the window has not been shown yet, so a handle is
        // always available.
        var ownerHandle = new WindowInteropHelper(owner).EnsureHandle();
        if (_context is not null && ownerHandle == _ownerHandle)
        {
            return;
        }

        _context = StoreContext.GetDefault();
        // Binding the context to the owner window lets Store dialogs parent to it in a desktop
        // app.
        InitializeWithWindow.Initialize(_context, ownerHandle);
        _ownerHandle = ownerHandle;
    }

    private static string ResolvePlanCode(StoreProduct product, StoreSku sku)
    {
        // CustomDeveloperData takes precedence over InAppOfferToken; both are trimmed, and the
        // result is empty when neither is set.
        if (!string.IsNullOrWhiteSpace(sku.CustomDeveloperData))
        {
            return sku.CustomDeveloperData.Trim();
        }

        return product.InAppOfferToken?.Trim() ?? string.Empty;
    }

    private static bool IsStoreUnavailable(Exception ex)
    {
        // Only these exception types mark the Store as unavailable in LoadPlansAsync; any other
        // exception propagates to the caller.
        return ex is InvalidOperationException or TypeLoadException or COMException;
    }

    private static string FriendlyStoreError(Exception ex)
    {
        if (ex is COMException)
        {
            // One specific HResult gets its own message, other COM errors share a generic one, and
            // non-COM errors pass their own message through.
            return ex.HResult == unchecked((int)0x803F6107)
                ? "이 앱을 Microsoft Store 패키지로 설치한 후 결제할 수 있습니다."
                : "Microsoft Store를 사용할 수 없습니다. Store 로그인과 인터넷 연결을 확인해 주세요.";
        }

        return ex.Message;
    }
}

public sealed record StorePlan(
    string PlanCode,
    string Name,
    int Months,
    int ExpectedPriceKrw,
    string StorePrice,
    string StoreId,
    bool IsOwned)
{
    /// <summary>
    /// With no Store price the expected price is formatted instead, e.g. 12000 becomes "12,000원"
    /// under a culture using comma separators.
    /// </summary>
    public string PriceText =>
        string.IsNullOrWhiteSpace(StorePrice) ? $"{ExpectedPriceKrw:N0}원" : StorePrice;

    public string Description => $"홈페이지 기준 {ExpectedPriceKrw:N0}원";
}

public sealed record StorePurchaseOutcome(bool Succeeded, string Message)
{
    public static StorePurchaseOutcome Success(string message) => new(true, message);
    public static StorePurchaseOutcome Failure(string message) => new(false, message);
}
