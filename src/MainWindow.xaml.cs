using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fensara.SpecChecker.Models;
using Fensara.SpecChecker.Services;

namespace Fensara.SpecChecker;

/// <summary>
/// PC 사양 확인 프로그램의 메인 창입니다.
/// </summary>
public partial class MainWindow : Window, INotifyPropertyChanged
{
    private readonly IHardwareCollector hardwareCollector = new HardwareCollector();
    private readonly ApiIntegrationSettings apiSettings = ApiIntegrationSettings.Load();
    private readonly SpecCheckApiClient specCheckApiClient;
    private SpecCheckValuationResponse? currentValuation;
    private bool hasSavedApiKey;

    private HardwareReport currentReport = new();
    private string statusText = "준비됨";
    private string summaryText = "사양 정보를 불러오면 종합 요약이 표시됩니다.";
    private string valuationText = "예상 매입가 조회 전입니다.";
    private string apiKeyText = string.Empty;
    private string apiKeyStatusText = string.Empty;
    private bool isChecking;

    /// <summary>
    /// UI에 표시할 하드웨어 섹션 컬렉션입니다.
    /// </summary>
    public ObservableCollection<HardwareSectionViewModel> Sections { get; } = [];

    /// <summary>
    /// 창 초기화 시 필요한 클라이언트와 데이터 바인딩을 구성합니다.
    /// </summary>
    public MainWindow()
    {
        specCheckApiClient = new SpecCheckApiClient(new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(12),
        }, apiSettings);

        hasSavedApiKey = !string.IsNullOrWhiteSpace(apiSettings.ApiKey);
        apiKeyStatusText = BuildApiKeyStatusText();

        InitializeComponent();
        DataContext = this;
        Loaded += MainWindow_Loaded;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string StatusText
    {
        get => statusText;
        private set
        {
            if (statusText == value)
            {
                return;
            }

            statusText = value;
            OnPropertyChanged();
        }
    }

    public string SummaryText
    {
        get => summaryText;
        private set
        {
            if (summaryText == value)
            {
                return;
            }

            summaryText = value;
            OnPropertyChanged();
        }
    }

    public string ValuationText
    {
        get => valuationText;
        private set
        {
            if (valuationText == value)
            {
                return;
            }

            valuationText = value;
            OnPropertyChanged();
        }
    }

    public bool IsChecking
    {
        get => isChecking;
        private set
        {
            if (isChecking == value)
            {
                return;
            }

            isChecking = value;
            OnPropertyChanged();
        }
    }

    public string ApiKeyText
    {
        get => apiKeyText;
        set
        {
            if (apiKeyText == value)
            {
                return;
            }

            apiKeyText = value;
            OnPropertyChanged();
        }
    }

    public bool HasSavedApiKey
    {
        get => hasSavedApiKey;
        private set
        {
            if (hasSavedApiKey == value)
            {
                return;
            }

            hasSavedApiKey = value;
            OnPropertyChanged();
        }
    }

    public string ApiKeyStatusText
    {
        get => apiKeyStatusText;
        private set
        {
            if (apiKeyStatusText == value)
            {
                return;
            }

            apiKeyStatusText = value;
            OnPropertyChanged();
        }
    }

    public bool ShowApiKeyPanel => IsAlphaBuild;

    public string ApiPanelActionText => IsAlphaBuild ? "배포용 생성" : "키 저장";

    private static bool IsAlphaBuild =>
#if ALPHA_BUILD
        true;
#else
        false;
#endif

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(ReportFormatter.Format(currentReport));
        StatusText = "진단 결과를 클립보드에 복사했습니다.";
    }

    private void WebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        string url = SpecCheckWebsiteLinkBuilder.BuildBuybackUrl(
            apiSettings,
            currentReport,
            currentValuation);

        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true,
        });
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // 배포 링크는 별도 설정 없이 항상 공식 리소스 페이지를 가리킵니다.
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://shop.example/resources",
            UseShellExecute = true,
        });
    }

    private async void ValueButton_Click(object sender, RoutedEventArgs e)
    {
        await ValueAsync();
    }

    private void SaveApiKeyButton_Click(object sender, RoutedEventArgs e)
    {
        if (HasSavedApiKey)
        {
            ApiKeyText = string.Empty;
            StatusText = "API 키를 다시 입력하려면 키 재입력 버튼을 눌러 기존 키를 제거해 주세요.";
            return;
        }

        string apiKey = ApiKeyText.Trim();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            StatusText = "API 키를 입력해 주세요. 홈페이지에서 재발급한 키만 조회할 수 있습니다.";
            return;
        }

        apiSettings.SaveApiKey(apiKey);
        ApiKeyText = string.Empty;
        HasSavedApiKey = true;
        ApiKeyStatusText = BuildApiKeyStatusText();
        StatusText = "API 키를 저장했습니다. 보안을 위해 프로그램 화면에는 다시 표시하지 않습니다.";
    }

    private string BuildApiKeyStatusText()
        => $"[{(apiSettings.ApiKeySavedAt ?? DateTime.Today):yyyy-MM-dd}] 중고시세 DB 적용중입니다";

    private async Task RefreshAsync()
    {
        var loadingStartedAt = Stopwatch.StartNew();
        SetBusy(true);
        StatusText = "PC 사양을 확인하는 중입니다.";

        try
        {
            HardwareReport report = await hardwareCollector.CollectAsync();
            currentReport = report;
            Sections.Clear();
            foreach (HardwareSection section in currentReport.Sections)
            {
                var item = new HardwareSectionViewModel(section);
                item.ResetPrice();
                Sections.Add(item);
            }

            SummaryText = ReportSummaryBuilder.Build(currentReport);
            ValuationText = "예상 매입가 조회 전입니다.";
            currentValuation = null;
            StatusText = $"마지막 확인: {currentReport.GeneratedAt:yyyy-MM-dd HH:mm:ss}";
        }
        catch (Exception exception)
        {
            StatusText = $"정보 확인 중 오류가 발생했습니다: {exception.Message}";
        }
        finally
        {
            TimeSpan minimumVisibleLoading = TimeSpan.FromSeconds(1) - loadingStartedAt.Elapsed;
            if (minimumVisibleLoading > TimeSpan.Zero)
            {
                await Task.Delay(minimumVisibleLoading);
            }

            SetBusy(false);
        }
    }

    private async Task ValueAsync()
    {
        RefreshButton.IsEnabled = false;
        CopyButton.IsEnabled = false;
        ValueButton.IsEnabled = false;
        StatusText = "홈페이지 시세 DB에서 예상 매입가를 조회하는 중입니다.";

        try
        {
            if (string.IsNullOrWhiteSpace(apiSettings.ApiKey))
            {
                throw new InvalidOperationException("내장 API 키가 없거나 허용되지 않습니다.");
            }

            SpecCheckValuationResponse response = await specCheckApiClient.ValueAsync(currentReport);
            await RevealSectionPricesAsync(response);

            ValuationText = SpecValuationPresenter.BuildSummary(response, currentReport);
            currentValuation = response;
            StatusText = "예상 매입가 조회가 완료되었습니다.";
        }
        catch (Exception exception)
        {
            string message = exception.Message;
            bool authenticationError = message
                .IndexOf("API", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0;
            ValuationText = "새로운 버전을 다운로드해주세요.";
            StatusText = authenticationError
                ? "새로운 버전을 다운로드해주세요."
                : $"시세 조회 오류: {message}";
        }
        finally
        {
            RefreshButton.IsEnabled = Sections.Count > 0;
            CopyButton.IsEnabled = Sections.Count > 0;
            ValueButton.IsEnabled = Sections.Count > 0;
        }
    }

    /// <summary>
    /// 서버 응답의 부품별 가격을 카드 순서대로 잠시 로딩 상태로 보여준 뒤 공개합니다.
    /// </summary>
    private async Task RevealSectionPricesAsync(SpecCheckValuationResponse response)
    {
        IReadOnlyDictionary<string, SectionPriceResult> sectionPrices =
            SpecValuationPresenter.BuildSectionPrices(response, currentReport);

        string[] orderedSections = ["CPU", "메인보드", "메모리", "저장장치", "그래픽카드"];
        foreach (string sectionName in orderedSections)
        {
            HardwareSectionViewModel? section = Sections.FirstOrDefault(item => item.Title == sectionName);
            if (section is null)
            {
                continue;
            }

            section.IsPriceLoading = true;
            section.PriceText = "조회 중...";
            section.PriceDetailText = "시세 DB 확인";
            await Task.Delay(TimeSpan.FromSeconds(1));
            section.ApplyPrice(sectionPrices.TryGetValue(sectionName, out SectionPriceResult? price)
                ? price
                : null);
        }
    }

    private void SetBusy(bool isBusy)
    {
        IsChecking = isBusy;
        RefreshButton.IsEnabled = !isBusy;
        CopyButton.IsEnabled = !isBusy && Sections.Count > 0;
        ValueButton.IsEnabled = !isBusy && Sections.Count > 0;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
