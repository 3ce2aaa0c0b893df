/*
 * Looks up company registry data for a tax number through the app's RenbeToApiService and unpacks
 * the reply into one eight-field tuple. The number is reduced to its digits, and only its first
 * eight are sent. Offline mode, a short number, a failed reply or any thrown exception all return
 * a tuple whose error text is set and whose other fields are null or false. On success the raw
 * company JSON is kept for AI use beside its first parsed record. The optional financial JSON is
 * kept raw and also parsed to tables; if that parse fails, only the raw text is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EvraTia.Shared.Library.Services;
using NortaLio.Models;
using Microsoft.Extensions.DependencyInjection;

namespace NortaLio.Helpers
{
    public static class CegjelzoDataHelper
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// On success error is null, but response can still be null when the company JSON is an
        /// empty array, so callers should check both.
        /// </summary>
        public static async Task<(CegjelzoResponse? response, bool fromCache, string? error, CegjelzoCacheInfo? cacheInfo, string? rawDataForAi, List<FinancialDataTable>? financialTables, string? rawFinancialData, RenbeToAiAnalysis? aiAnalysis)> 
            GetCompanyDataAsync(string taxNumber, bool forceRefresh = false)
        {
            try
            {
                if (AppSettings.Instance.IsOfflineMode)
                {
                    return (null, false, "Offline módban a Cégjelző lekérdezés nem használható. Kérem ellenőrizze a hálózati kapcsolatot!", null, null, null, null, null);
                }

                // Keeps digits only: "12345678-2-42" becomes "12345678242", and below only its
                // first eight, "12345678", are sent. A null argument throws here and ends in the
                // outer catch.
                var cleanTaxNumber = new string(taxNumber.Where(char.IsDigit).ToArray());
                
                if (cleanTaxNumber.Length < 8)
                {
                    return (null, false, "Az adószám legalább 8 számjegyből kell álljon!", null, null, null, null, null);
                }

                cleanTaxNumber = cleanTaxNumber.Substring(0, 8);

                // The service is resolved from the app's container on every call; if it is not
                // registered this throws and the outer catch turns it into an error message.
                var renbeToApi = ((App)App.Current).Services.GetRequiredService<RenbeToApiService>();
                var response = await renbeToApi.CegjelzoSearchAsync(cleanTaxNumber, forceRefresh: forceRefresh);
                
                // Both the success flag and the data must be present; a null response falls back
                // to the generic failure text.
                if (response?.Success != true || response.Data == null)
                {
                    return (null, false, response?.Message ?? "Cégjelző lekérdezés sikertelen.", null, null, null, null, null);
                }

                var searchData = response.Data;
                
                var rawDataForAi = searchData.CompanyData.GetRawText();
                // Company data arrives as a JSON array; only its first element is returned, while
                // the whole array text stays in rawDataForAi.
                var results = JsonSerializer.Deserialize<List<CegjelzoResponse>>(rawDataForAi, JsonOptions);
                var firstResult = results?.FirstOrDefault();

                List<FinancialDataTable>? financialTables = null;
                string? rawFinancialData = null;

                if (searchData.FinancialsData.HasValue)
                {
                    rawFinancialData = searchData.FinancialsData.Value.GetRawText();
                    // Financial parse errors are swallowed so that the company result is still
                    // returned, with rawFinancialData left set.
                    try
                    {
                        financialTables = JsonSerializer.Deserialize<List<FinancialDataTable>>(rawFinancialData, JsonOptions);
                    }
                    catch 
                    {
                        financialTables = null;
                    }
                }

                // A missing cache block counts as not served from cache.
                var fromCache = searchData.Cache?.Hit == true;
                return (firstResult, fromCache, null, searchData.Cache, rawDataForAi, financialTables, rawFinancialData, searchData.AiAnalysis);
            }
            catch (Exception ex)
            {
                return (null, false, $"Hiba történt: {ex.Message}", null, null, null, null, null);
            }
        }
    }
}
