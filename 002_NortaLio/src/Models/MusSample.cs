namespace NortaLio.Models
{
    public class MusSample
    {
        public long Id { get; set; }
        public long SavedQueryResultId { get; set; }
        public string SourceQueryName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }

        public string? GroupByColumnName { get; set; }
        public string? ReportingGroupColumnName { get; set; }

        public NegativeValueHandling NegativeValueHandling { get; set; }

        /// <summary>
        /// These inputs are stored next to the derived values below, so a saved sample can be shown
        /// again without recomputation.
        /// </summary>
        public decimal OverallMateriality { get; set; }
        public decimal TolerableMisstatementPercentage { get; set; }

        public decimal TolerableMisstatement { get; set; }
        public decimal ExpectedMisstatement { get; set; }

        public double ConfidenceLevelPct { get; set; }
        public double ConfidenceFactor { get; set; }

        public decimal PopulationTotal { get; set; }
        public int PopulationCount { get; set; }

        /// <summary>
        /// Saved as computed and never recalculated in this class, so changing the inputs leaves
        /// them stale.
        /// </summary>
        public decimal SamplingInterval { get; set; }
        public decimal RandomStart { get; set; }
        public int SampleSize { get; set; }

        /// <summary>Azonosító-megjelenítés oszlopa (nem befolyásolja a MUS-számítást).</summary>
        public string? IdentifierDisplayColumnName { get; set; }

        /// <summary>AI által készített tartalmi elemzés összefoglaló a mintáról.</summary>
        public string? AiAnalysisText { get; set; }
        /// <summary>Az AI elemzés generálásának időpontja.</summary>
        public DateTime? AiAnalysisGeneratedAt { get; set; }
        /// <summary>Az elemzést generáló modell neve.</summary>
        public string? AiAnalysisModel { get; set; }
        /// <summary>Formázott AI elemzés-meta sor: pl. <c>gpt-4.1-mini  •  2026.07.15 14:32</c>.</summary>
        public string AiAnalysisMetaDisplay => AiAnalysisGeneratedAt is not null
            ? $"{AiAnalysisModel ?? "AI"}  •  {AiAnalysisGeneratedAt:yyyy.MM.dd HH:mm}"
            : string.Empty;

        /// <summary>Rövid egyedi kód (első 8 karakter a kötőjelek nélküli <c>SampleCode</c>-ból).</summary>
        public string ShortCode => SampleCode.Length >= 8 ? SampleCode.Replace("-", "").Substring(0, 8).ToUpper() : SampleCode.ToUpper();

        /// <summary>UI megjelenítési név: a felhasználó által megadott név + a rövid kód együtt (pl. "MUS 2026-01  [3F9A2B14]"), hogy két azonos nevű minta is könnyen megkülönböztethető legyen.</summary>
        public string DisplayName => Name + "  [" + ShortCode + "]";

        /// <summary>UI megjelenítési alcím: forrás-analízis + létrehozási dátum + elemszám (pl. "Forgalom  ·  2026.08.10  ·  28 tétel").</summary>
        public string DisplaySubtitle => $"{SourceQueryName}  ·  {CreatedAt:yyyy.MM.dd}  ·  {SampleSize:N0} tétel";

        /// <summary>
        /// Names need not be unique. DisplayName appends ShortCode so that equal names can be told
        /// apart.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>A mintavétel érték oszlopának neve.</summary>
        public string ValueColumnName { get; set; } = string.Empty;

        /// <summary>Exportálásra kiválasztott oszlopok neve.</summary>
        public List<string> SelectedExportFieldNames { get; set; } = new();
        /// <summary>
        /// A new GUID per instance. A loaded record overwrites it with the stored code.
        /// </summary>
        public string SampleCode { get; set; } = Guid.NewGuid().ToString("D");

    }
}
