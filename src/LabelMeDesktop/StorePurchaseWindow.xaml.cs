/*
 * A dialog that lists Microsoft Store plans through the store service and links an owned plan to
 * the account held by the session service. On load, any already-owned plan goes straight to
 * syncing, and the window closes with DialogResult true if the sync succeeds. An empty list shows
 * a reason chosen by whether the Store is available, and otherwise the first plan is preselected.
 * A purchase disables the controls, buys the selected plan, reloads the plans to confirm ownership
 * and then syncs. Every store call receives this window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace LabelMeDesktop;

public partial class StorePurchaseWindow : Window
{
    private readonly MicrosoftStoreService _storeService;
    private readonly DatabaseSessionService _accountService;

    public StorePurchaseWindow(MicrosoftStoreService storeService, DatabaseSessionService accountService)
    {
        _storeService = storeService;
        _accountService = accountService;
        InitializeComponent();
        // The plans are loaded in Loaded rather than in the constructor, so the window already
        // exists when the store calls receive it.
        Loaded += StorePurchaseWindow_Loaded;
    }

    private async void StorePurchaseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        PurchaseStatusText.Text = "Microsoft Store 상품과 가격을 불러오고 있습니다...";
        var plans = await _storeService.LoadPlansAsync(this);
        PlansList.ItemsSource = plans;
        // Ownership is checked before the plan list is considered, so an owner is linked rather
        // than asked to buy again.
        if (plans.Any(plan => plan.IsOwned))
        {
            PurchaseStatusText.Text = "기존 Microsoft Store 이용권을 홈페이지 계정에 연결하고 있습니다...";
            var syncResult = await _storeService.SyncWithHomepageAccountAsync(
                this,
                _accountService);
            if (syncResult.Succeeded)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                PurchaseStatusText.Foreground =
                    System.Windows.Media.Brushes.Firebrick;
                PurchaseStatusText.Text = syncResult.Message;
            }
        }
        else if (plans.Count == 0)
        {
            // Red text marks the empty list as an error.
            PurchaseStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
            // IsStoreAvailable separates two cases: the Store works but no plan was returned, or
            // the app isn't running from a Store package at all.
            PurchaseStatusText.Text = _storeService.IsStoreAvailable
                ? "판매 중인 이용권을 찾지 못했습니다. Partner Center의 상품 태그를 확인해 주세요."
                : "Microsoft Store 패키지 설치본에서만 인앱결제를 사용할 수 있습니다.";
        }
        else
        {
            // Selecting index 0 raises SelectionChanged, which is what enables the purchase
            // button.
            PlansList.SelectedIndex = 0;
            PurchaseStatusText.Text = "이용권을 선택한 뒤 결제 버튼을 누르세요.";
        }
    }

    private void PlansList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any selection that isn't a StorePlan, including none, leaves the button disabled.
        PurchaseButton.IsEnabled = PlansList.SelectedItem is StorePlan;
    }

    private async void PurchaseButton_Click(object sender, RoutedEventArgs e)
    {
        if (PlansList.SelectedItem is not StorePlan plan) return;
        // Both controls are locked before the await so the selection can't change and a second
        // purchase can't start mid-payment.
        PurchaseButton.IsEnabled = false;
        PlansList.IsEnabled = false;
        PurchaseStatusText.Foreground = System.Windows.Media.Brushes.DimGray;
        PurchaseStatusText.Text = $"{plan.Name} Microsoft Store 결제창을 여는 중입니다...";
        var outcome = await _storeService.PurchaseAsync(this, plan);
        // The purchase message is shown first and may be replaced by the sync steps below.
        PurchaseStatusText.Text = outcome.Message;
        if (outcome.Succeeded)
        {
            // Ownership is confirmed by reloading from the store rather than by trusting the
            // purchase outcome alone. If no plan shows as owned yet, a delay message is shown
            // instead of syncing.
            var refreshed = await _storeService.LoadPlansAsync(this);
            if (refreshed.Any(item => item.IsOwned))
            {
                PurchaseStatusText.Text = "결제 정보를 홈페이지 계정에 연결하고 있습니다...";
                var syncResult = await _storeService.SyncWithHomepageAccountAsync(
                    this,
                    _accountService);
                if (syncResult.Succeeded)
                {
                    DialogResult = true;
                    Close();
                    return;
                }
                else
                {
                    PurchaseStatusText.Foreground =
                        System.Windows.Media.Brushes.Firebrick;
                    PurchaseStatusText.Text = syncResult.Message;
                }
            }
            else
            {
                PurchaseStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
                PurchaseStatusText.Text =
                    "결제는 완료되었지만 이용권 확인이 지연되고 있습니다. 잠시 후 다시 시도해 주세요.";
            }
        }
        else PurchaseStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
        // Reached on every path except a successful sync, which returns early, so the user can
        // retry after a failed purchase, a failed sync or a delayed ownership check.
        PlansList.IsEnabled = true;
        PurchaseButton.IsEnabled = true;
    }

    private void HomepageButton_Click(object sender, RoutedEventArgs e)
    {
        // Shell execution opens the homepage in the default browser.
        Process.Start(new ProcessStartInfo("https://vendor-homepage.example/") { UseShellExecute = true });
    }
}
