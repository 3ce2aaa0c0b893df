using CommunityToolkit.Mvvm.ComponentModel;
using EvraTia.Shared.Library.Services;
using NortaLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace NortaLio.ViewModels;

// ============================================================
//  AiAnalysisViewModelBase
//  A TopStat/Intrastat/Customs Budget/... ViewModelek közös AI elemző funkcionalitása.
//  Az ObservableObject-ből származik -- XAML DataBinding működik, OnPropertyChanged() is elérhető.
//  Használat:  public class MyViewModel : AiAnalysisViewModelBase { ... }
// ============================================================

/// <summary>
/// Közös AI analízis logika a TopStat/Intrastat/Customs Budget/... ViewModelekben.
/// Az egyes modulok saját HasData / BuildAiUserPrompt implementációt adnak.
/// </summary>
public abstract partial class AiAnalysisViewModelBase : ObservableObject
{
    // Az aktuális riport AI által generált elemzése
    [ObservableProperty]
    private string _aiAnalysisText = string.Empty;

    // Pl.: <modell>  •  2026.03.10 14:30
    [ObservableProperty]
    private string _aiAnalysisMetaText = string.Empty;

    // True ha van megjelenítendő AI elemzés
    [ObservableProperty]
    private bool _hasAiAnalysis;

    // True amíg az AI válasz zajlik -- spinner / tiltott gomb jelzésére
    [ObservableProperty]
    private bool _isGeneratingAi;

    /// <summary>
    /// Forwards the generated change hook to a virtual method so derived view models can react to
    /// the busy flag without touching the generated partial.
    /// </summary>
    partial void OnIsGeneratingAiChanged(bool value) => OnIsGeneratingAiChangedCore(value);

    // =========================================================
    //  Absztrakt / virtuális API
    // =========================================================

    /// <summary>A modul-specifikus AI rendszer-prompt -- tartalmazza a terminológiai szabályokat</summary>
    protected abstract string AiSystemPrompt { get; }

    /// <summary>A DB adatokból épített riport-szöveg az AI felhasználói üzenetéhez</summary>
    protected abstract string BuildAiUserPrompt();

    /// <summary>
    /// Nem kötelező felülírni. IsGeneratingAi értékváltoztatáskor hívódik -- ViewModel-specifikus UI szinkronizáláshoz.
    /// </summary>
    protected virtual void OnIsGeneratingAiChangedCore(bool value) { }

    /// <summary>
    /// Az AI generálás eredményének megjelenítése a ViewModel-ben. Felülírható a HTML/speciális formázáshoz.
    /// </summary>
    protected virtual void ApplyAiResult(string message, string model, DateTime generatedAt)
    {
        AiAnalysisText     = message;
        // Example: model "m1" at 2026-03-10 14:30 gives "m1  •  2026.03.10 14:30".
        AiAnalysisMetaText = $"{model}  •  {generatedAt:yyyy.MM.dd HH:mm}";
        HasAiAnalysis      = true;
    }

    // =========================================================
    //  Közös generálás logika
    // =========================================================

    protected async Task<bool> RunAiAnalysisAsync()
    {
        // Set before the service is resolved so the UI shows progress for the whole call.
        IsGeneratingAi = true;
        try
        {
            var apiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
            var messages = new[] { RenbeToChatMessage.User(BuildAiUserPrompt()) };
            var response = await apiService.ChatAsync(messages, AiSystemPrompt, null);

            // A response counts as failed when it is null, Success is not true, or no message text
            // came back; in that case the current analysis is left unchanged.
            if (response?.Success != true || response.Data?.OpenAi?.Message == null)
            {
                // Prefers the service message, then the error type, then a fixed fallback text.
                var errMsg = response?.Message ?? response?.Error?.Type ?? "Ismeretlen API hiba.";
                Dialog.Warning($"Az AI generálás nem sikerült:\n\n{errMsg}", "AI hiba");
                return false;
            }

            // The model name is optional in the response, so "AI" is shown when it is missing.
            var model = response.Data.Usage?.Model ?? "AI";
            ApplyAiResult(response.Data.OpenAi.Message, model, DateTime.Now);
            return true;
        }
        catch (InvalidOperationException ex) when (AppSettings.Instance.IsOfflineMode || !AppSettings.Instance.HasValidAccess)
        {
            Dialog.Warning($"Az AI elemzéshez érvényes RenbeTo eszközaktiválás szükséges.\n\n{ex.Message}", "RenbeTo hozzáférés hiányzik");
            return false;
        }
        catch (Exception ex)
        {
            Dialog.Error($"Hiba az AI generálás során:\n\n{ex.Message}", "Hiba");
            return false;
        }
        finally
        {
            // Runs on every exit path, including failed responses and exceptions, so the busy flag
            // never stays true after a call.
            IsGeneratingAi = false;
        }
    }
}
