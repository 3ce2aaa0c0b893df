namespace NortaLio.Models;

/// <summary>
/// Egyetlen minta MUS UEL (Upper Error Limit) kiértékelésének összesített eredménye és tételenkénti taint-részletei.
///   UEL = Basic Precision + Projected Error (minta) + Projected Error (biztos tételek)
///   Elfogadható, ha UEL ≤ TolerableMisstatement.
/// </summary>
public class MusUelResult
{
    // --- ÖSSZESÍTŐ EREDMÉNYEK ---

    /// <summary>Basic Precision.</summary>
    public decimal BasicPrecision { get; init; }

    /// <summary>A mintatételekből vetített hiba.</summary>
    public decimal ProjectedErrorFromSample { get; init; }

    /// <summary>A biztos (nagy) tételekből származó hiba.</summary>
    public decimal ProjectedErrorFromCertainty { get; init; }

    /// <summary>Teljes vetített hiba (minta + biztos tételek).</summary>
    public decimal TotalProjectedError => ProjectedErrorFromSample + ProjectedErrorFromCertainty;

    /// <summary>Végső UEL: Basic Precision + teljes vetített hiba.</summary>
    public decimal UEL => BasicPrecision + TotalProjectedError;

    /// <summary>A megadott TolerableMisstatement.</summary>
    public decimal TolerableMisstatement { get; init; }

    /// <summary>Hibás tételek száma.</summary>
    public int ErrorCount { get; init; }

    /// <summary>Kiértékelt tételek száma.</summary>
    public int AuditedCount { get; init; }

    /// <summary>Teljes mintaméret.</summary>
    public int TotalCount { get; init; }

    /// <summary>
    /// Equal values count as acceptable.
    /// </summary>
    public bool IsAcceptable => UEL <= TolerableMisstatement;

    /// <summary>Tételenkénti taint-részletek.</summary>
    public List<MusTaintDetail> TaintDetails { get; init; } = new();
}

/// <summary>
/// Holds only stored values. Difference, TaintPct and ProjectedError are not recomputed from the
/// amounts here.
/// </summary>
public class MusTaintDetail
{
    public string GroupKey { get; init; } = string.Empty;
    public decimal ItemValue { get; init; }
    public decimal AuditedAmount { get; init; }

    /// <summary>ItemValue - AuditedAmount</summary>
    public decimal Difference { get; init; }

    /// <summary>Taint százalékban.</summary>
    public decimal TaintPct { get; init; }

    /// <summary>Inkrementális konfidencia-faktor.</summary>
    public decimal IncrementalFactor { get; init; }

    /// <summary>Vetített hiba.</summary>
    public decimal ProjectedError { get; init; }

    /// <summary>Biztos (nagy) tétel-e.</summary>
    public bool IsCertainty { get; init; }

    /// <summary>Beszámít-e a UEL számításba.</summary>
    public bool IncludedInUel { get; init; }

    // ── Formázott megjelenítés
    public string ItemValueDisplay => $"{ItemValue:N0}";
    public string AuditedAmountDisplay => $"{AuditedAmount:N0}";
    public string DifferenceDisplay => $"{Difference:N0}";
    public string TaintPctDisplay => $"{TaintPct:N2} %";
    /// <summary>
    /// Certainty items are measured without an incremental factor, so none is shown for them, nor
    /// for excluded items.
    /// </summary>
    public string IncrFactorDisplay => IncludedInUel && !IsCertainty ? $"{IncrementalFactor:N3}" : "–";
    public string ProjectedErrorDisplay => IncludedInUel ? $"{ProjectedError:N0}" : "–";
    public string TypeDisplay => IsCertainty ? "Biztos" : "Minta";
    /// <summary>
    /// Follows the book-minus-audited sign, so positive reads as overstated.
    /// </summary>
    public string DirectionDisplay => Difference > 0 ? "Túláll." : Difference < 0 ? "Aluláll." : "–";
    public string UelTreatmentDisplay => IncludedInUel ? "Beszámít" : "Csak infó";
}
