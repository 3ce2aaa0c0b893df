using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvraTia.Shared.Library.Services;

namespace EvraTia.Shared.Library.UI;

/// <summary>
/// One-line banner with the OpenAI token usage of the RenbeTo account. Setting ApiService loads
/// the usage and raises UsageLoaded; setting it to null leaves the banner as it is.
/// </summary>
public class TokenUsageBanner : Border
{
    private readonly TextBlock _text = new() { Margin = new Thickness(8, 4, 8, 4), TextWrapping = TextWrapping.Wrap };
    private RenbeToApiService? _apiService;

    public TokenUsageBanner()
    {
        Background = Brushes.WhiteSmoke;
        Child = _text;
    }

    public event EventHandler<OpenAiUsageData>? UsageLoaded;

    public RenbeToApiService? ApiService
    {
        get => _apiService;
        set
        {
            _apiService = value;
            if (value != null)
                _ = LoadAsync(value);
        }
    }

    /// <summary>
    /// An answer that arrives after ApiService was changed is dropped.
    /// </summary>
    private async Task LoadAsync(RenbeToApiService apiService)
    {
        _text.Text = "Tokenhasználat betöltése...";
        string text;
        try
        {
            var response = await apiService.GetOpenAiUsageAsync();
            if (apiService != _apiService) return;
            if (response.Success && response.Data != null)
            {
                var quota = response.Data.Quota;
                var activity = response.Data.Activity;
                text = quota?.NoSubscription == true
                    ? "Nincs AI előfizetés."
                    : $"AI tokenkeret: {quota?.Used:N0} / {quota?.Total:N0} felhasználva, {quota?.Remaining:N0} maradt";
                if (activity != null)
                    text += $"  •  {activity.TotalRequests:N0} kérés, {activity.TotalTokens:N0} token";
                _text.Text = text;
                UsageLoaded?.Invoke(this, response.Data);
                return;
            }
            text = response.Message ?? "A tokenhasználat nem érhető el.";
        }
        catch (Exception ex)
        {
            text = "A tokenhasználat nem érhető el: " + ex.Message;
        }
        if (apiService == _apiService)
            _text.Text = text;
    }
}
