/*
 * Limits on the aggregated data that may be shared with an AI service: a mode, allowed dimensions
 * and measures, a row cap, a minimum group size and rounding. GetEffectiveMode combines the
 * company mode with an optional per-chat limit by taking the lower enum value. Normalize returns a
 * new copy with every setting forced into range, and RestrictKeys filters the key lists against
 * the automatic lists. AiDataDisclosure records a single sharing event.
 */
namespace NortaLio.Models;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

public sealed partial class AiDataSharingPolicy
{
    private static readonly string[] MeasureKeys =
    [
        "net_huf",
        "vat_huf",
        "gross_huf",
        "invoice_count",
        "line_count",
        "amount",
        "entry_count"
    ];

    private static readonly string[] ComparisonSuffixes =
    [
        "_base",
        "_current",
        "_delta",
        "_growth_percent"
    ];

    public const int MaxApprovedRows = 25;

    public const int MaxAutomaticRows = 20;

    public const int MinimumSupport = 5;

    public const int MaximumSupport = 10_000;

    public static IReadOnlyList<string> AutomaticDimensions { get; } =
        new ReadOnlyCollection<string>(["month", "direction", "currency", "vat_rate"]);

    /// <summary>
    /// The 7 base keys come first, then each key joined with each of the 4 suffixes, giving 35
    /// names in all, e.g. "net_huf_delta".
    /// </summary>
    public static IReadOnlyList<string> AutomaticMeasures { get; } =
        new ReadOnlyCollection<string>([
            .. MeasureKeys,
            .. MeasureKeys.SelectMany(key => ComparisonSuffixes.Select(suffix => $"{key}{suffix}"))
        ]);

    public AiDataSharingMode Mode { get; set; }

    public string[] AllowedDimensions { get; set; } = [];

    public string[] AllowedMeasures { get; set; } = [];

    public int RowLimit { get; set; } = 3;

    public int MinimumGroupSize { get; set; } = MinimumSupport;

    public int RoundingDigits { get; set; }

    public AiDataSharingMode GetEffectiveMode(AiDataSharingMode? chatLimit)
    {
        // An undefined Mode, such as an out-of-range int cast to the enum, falls back to the
        // enum's default value.
        var companyMode = Enum.IsDefined(Mode) ? Mode : default;

        if (chatLimit is not { } chatMode)
            return companyMode;

        // An undefined chat limit gives LocalResults, not the company mode.
        if (!Enum.IsDefined(chatMode))
            return AiDataSharingMode.LocalResults;

        // The lower numeric value wins, e.g. a company mode of 2 and a chat limit of 1 give 1; a
        // chat limit of 3 still gives 2.
        return chatMode < companyMode ? chatMode : companyMode;
    }

    public AiDataSharingPolicy Normalize()
    {
        // The original object is left untouched. Example clamps: RowLimit 50 becomes 20 and 0
        // becomes 1, MinimumGroupSize 2 becomes 5, RoundingDigits 3 becomes 2.
        return new AiDataSharingPolicy
        {
            Mode = GetEffectiveMode(null),
            AllowedDimensions = RestrictKeys(AllowedDimensions, AutomaticDimensions),
            AllowedMeasures = RestrictKeys(AllowedMeasures, AutomaticMeasures),
            RowLimit = Math.Clamp(RowLimit, 1, MaxAutomaticRows),
            MinimumGroupSize = Math.Clamp(MinimumGroupSize, MinimumSupport, MaximumSupport),
            RoundingDigits = Math.Clamp(RoundingDigits, 0, 2)
        };
    }
}

public sealed record AiDataDisclosure(
    DateTimeOffset Timestamp,
    Guid ConversationId,
    bool IsAutomatic,
    IReadOnlyList<string> Fields,
    int RowCount);
