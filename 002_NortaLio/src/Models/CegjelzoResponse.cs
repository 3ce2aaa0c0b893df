/*
 * Maps a company-information JSON response onto classes with System.Text.Json, pairing each
 * property with a snake_case key through JsonPropertyName. Dates and timestamps stay as raw
 * strings, and many sections arrive as lists of history entries. Two keys feed the same activity
 * list. The capital amount goes through FlexibleAmountConverter because it may come either as a
 * JSON string or as a number. Keys missing from the payload leave reference properties null and
 * value properties at their defaults, so false or 0 can also mean the key was absent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    /// <summary>
    /// Reads an amount token of either JSON type into a string, and always writes it back as a JSON
    /// string.
    /// </summary>
    public class FlexibleAmountConverter : JsonConverter<string?>
    {
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String) return reader.GetString();
            // Numbers are read as decimal and formatted with decimal.ToString(), which uses the
            // current culture, so 1500.5 may become "1500,5" under a comma-decimal culture. A
            // number too large for decimal makes GetDecimal throw.
            if (reader.TokenType == JsonTokenType.Number) return reader.GetDecimal().ToString();
            if (reader.TokenType == JsonTokenType.Null) return null;
            // Any other token, such as an object, array or boolean, reaches GetString, which
            // throws InvalidOperationException and fails the whole deserialization.
            return reader.GetString();
        }

        /// <summary>
        /// A numeric input therefore round-trips as a string rather than a number.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        {
            if (value == null) writer.WriteNullValue();
            else writer.WriteStringValue(value);
        }
    }

    public class CegjelzoResponse
    {
        // A tevékenységek "main_activities" vagy "activities" néven is érkezhetnek; mindkettő a MainActivities-be kerül.
        [JsonPropertyName("main_activities")]
        public List<MainActivity>? MainActivities { get; set; }

        /// <summary>
        /// Alias sharing storage with main_activities. Reading returns MainActivities, so
        /// serialization writes the same list under both keys.
        /// </summary>
        [JsonPropertyName("activities")]
        public List<MainActivity>? Activities
        {
            get => MainActivities;
            // Only a non-empty list replaces MainActivities, so an empty or null "activities"
            // cannot wipe activities already read. The main_activities setter has no such guard,
            // so when both keys appear the last one read decides: an empty main_activities after a
            // filled activities leaves an empty list.
            set { if (value?.Count > 0) MainActivities = value; }
        }
        

        /// <summary>
        /// StatusCode and NavStatusCode read as 0 when their keys are missing.
        /// </summary>
        [JsonPropertyName("status_code")]
        public int StatusCode { get; set; }

        [JsonPropertyName("nav_status")]
        public string? NavStatus { get; set; }

        [JsonPropertyName("nav_status_code")]
        public int NavStatusCode { get; set; }

        [JsonPropertyName("nav_address")]
        public NavAddress? NavAddress { get; set; }

        /// <summary>
        /// The nav_* flags are plain bools, so a missing key reads as false, the same as an
        /// explicit false.
        /// </summary>
        [JsonPropertyName("nav_executions")]
        public bool NavExecutions { get; set; }

        [JsonPropertyName("nav_missing_reports")]
        public bool NavMissingReports { get; set; }

        [JsonPropertyName("nav_tax_debt")]
        public bool NavTaxDebt { get; set; }

        [JsonPropertyName("nav_significant_debt")]
        public bool NavSignificantDebt { get; set; }

        [JsonPropertyName("nav_no_tax_debt")]
        public bool NavNoTaxDebt { get; set; }

        [JsonPropertyName("nav_trustworthy_tax_payers")]
        public bool NavTrustworthyTaxPayers { get; set; }

        /// <summary>
        /// HeadCount, Revenue and ProfitAfterTax are lists of entries, each with its own change or
        /// period fields, rather than a single figure.
        /// </summary>
        [JsonPropertyName("head_count")]
        public List<HeadCount>? HeadCount { get; set; }

        [JsonPropertyName("revenue")]
        public List<Revenue>? Revenue { get; set; }

        [JsonPropertyName("profit_after_tax")]
        public List<ProfitAfterTax>? ProfitAfterTax { get; set; }

        [JsonPropertyName("registered_capital")]
        public List<RegisteredCapital>? RegisteredCapital { get; set; }

        [JsonPropertyName("pending_proceedings")]
        public bool PendingProceedings { get; set; }

        [JsonPropertyName("finished_proceedings")]
        public bool FinishedProceedings { get; set; }

        /// <summary>
        /// Kept as the raw payload string; nothing here parses it into a date.
        /// </summary>
        [JsonPropertyName("updated_at")]
        public string? UpdatedAt { get; set; }

        [JsonPropertyName("group_tax_number")]
        public string? GroupTaxNumber { get; set; }

        [JsonPropertyName("extended_financials")]
        public List<ExtendedFinancial>? ExtendedFinancials { get; set; }

        [JsonPropertyName("address")]
        public List<AddressItem>? Address { get; set; }

        [JsonPropertyName("bank_accounts")]
        public List<BankAccount>? BankAccounts { get; set; }

        [JsonPropertyName("company_registration_number")]
        public List<CompanyRegistrationNumber>? CompanyRegistrationNumber { get; set; }

        [JsonPropertyName("long_name")]
        public List<LongName>? LongName { get; set; }

        [JsonPropertyName("short_name")]
        public List<ShortName>? ShortName { get; set; }

        [JsonPropertyName("tax_number")]
        public List<TaxNumber>? TaxNumber { get; set; }

        [JsonPropertyName("statistical_code")]
        public List<StatisticalCode>? StatisticalCode { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("founded_at")]
        public string? FoundedAt { get; set; }

        [JsonPropertyName("constituent_document_date")]
        public List<ConstituentDocumentDate>? ConstituentDocumentDates { get; set; }

        /// <summary>
        /// Under default serializer options, a JSON string here instead of a number fails
        /// deserialization.
        /// </summary>
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("representatives")]
        public List<Representative>? Representatives { get; set; }

        [JsonPropertyName("members_details")]
        public List<MemberDetail>? MembersDetails { get; set; }

        [JsonPropertyName("auditors")]
        public List<Auditor>? Auditors { get; set; }

        [JsonPropertyName("supervising_board_members")]
        public List<SupervisingBoardMember>? SupervisingBoardMembers { get; set; }

        [JsonPropertyName("emails_and_webpages")]
        public List<EmailsAndWebpages>? EmailsAndWebpages { get; set; }

        [JsonPropertyName("general_details")]
        public List<GeneralDetails>? GeneralDetails { get; set; }
    }

    /// <summary>
    /// SubHeadingNumber, here and in the classes below, is an int that reads as 0 when absent.
    /// </summary>
    public class GeneralDetails
    {
        [JsonPropertyName("company_registration_number")]
        public string? CompanyRegistrationNumber { get; set; }

        [JsonPropertyName("company_type")]
        public string? CompanyType { get; set; }

        [JsonPropertyName("inserted_at")]
        public string? InsertedAt { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }

    public class ConstituentDocumentDate
    {
        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("constituent_document")]
        public string? ConstituentDocument { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }

    /// <summary>
    /// One activity entry, filled from either main_activities or activities on the root.
    /// </summary>
    public class MainActivity
    {
        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("insertion")]
        public string? Insertion { get; set; }

        [JsonPropertyName("nace_number")]
        public string? NaceNumber { get; set; }

        [JsonPropertyName("nace_system")]
        public string? NaceSystem { get; set; }

        /// <summary>
        /// Reads false when the key is absent, so such entries count as non-main.
        /// </summary>
        [JsonPropertyName("is_main_activity")]
        public bool IsMainActivity { get; set; }

        [JsonPropertyName("nace_name")]
        public string? NaceName { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }

    /// <summary>
    /// A single address object, unlike the root's Address list. Every part is a nullable string,
    /// and under default options a numeric JSON value in any of them fails deserialization.
    /// </summary>
    public class NavAddress
    {
        [JsonPropertyName("building")]
        public string? Building { get; set; }

        [JsonPropertyName("city")]
        public string? City { get; set; }

        [JsonPropertyName("door")]
        public string? Door { get; set; }

        [JsonPropertyName("floor")]
        public string? Floor { get; set; }

        [JsonPropertyName("number")]
        public string? Number { get; set; }

        [JsonPropertyName("parcel_number")]
        public string? ParcelNumber { get; set; }

        [JsonPropertyName("place_category")]
        public string? PlaceCategory { get; set; }

        [JsonPropertyName("place_name")]
        public string? PlaceName { get; set; }

        [JsonPropertyName("staircase")]
        public string? Staircase { get; set; }

        [JsonPropertyName("zip")]
        public string? Zip { get; set; }
    }

    /// <summary>
    /// Count has no converter attached, so only numeric tokens are accepted here, unlike
    /// CapitalItem.Amount.
    /// </summary>
    public class HeadCount
    {
        [JsonPropertyName("count")]
        public int Count { get; set; }

        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("change_deletion")]
        public string? ChangeDeletion { get; set; }
    }

    public class Revenue
    {
        /// <summary>
        /// A whole-number long: a fractional JSON number here throws during deserialization rather
        /// than being rounded.
        /// </summary>
        [JsonPropertyName("netto_income")]
        public long NettoIncome { get; set; }

        [JsonPropertyName("period_start")]
        public string? PeriodStart { get; set; }

        [JsonPropertyName("period_end")]
        public string? PeriodEnd { get; set; }

        [JsonPropertyName("currency")]
        public string? Currency { get; set; }
    }

    public class ProfitAfterTax
    {
        /// <summary>
        /// Named ProfitValue in C#, but read from the profit_after_tax key inside each entry
        /// object.
        /// </summary>
        [JsonPropertyName("profit_after_tax")]
        public long ProfitValue { get; set; }

        [JsonPropertyName("currency")]
        public string? Currency { get; set; }

        [JsonPropertyName("period_start")]
        public string? PeriodStart { get; set; }

        [JsonPropertyName("period_end")]
        public string? PeriodEnd { get; set; }
    }

    public class RegisteredCapital
    {
        /// <summary>
        /// Nested one level further: each registered-capital change holds its own list of
        /// CapitalItem entries.
        /// </summary>
        [JsonPropertyName("capital")]
        public List<CapitalItem>? Capital { get; set; }

        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }

    public class CapitalItem
    {
        [JsonPropertyName("title")]
        public string? Title { get; set; }

        /// <summary>
        /// The converter accepts both "1000000" and 1000000 and stores text either way, so
        /// consumers must parse the amount themselves.
        /// </summary>
        [JsonPropertyName("amount")]
        [JsonConverter(typeof(FlexibleAmountConverter))]
        public string? Amount { get; set; }

        [JsonPropertyName("currency")]
        public string? Currency { get; set; }
    }

    public class ExtendedFinancial
    {
        [JsonPropertyName("start_date")]
        public string? StartDate { get; set; }

        [JsonPropertyName("end_date")]
        public string? EndDate { get; set; }

        [JsonPropertyName("currency")]
        public string? Currency { get; set; }

        /// <summary>
        /// Stored as received; nothing in this class applies Multiplier to NetIncome or NetRevenue.
        /// </summary>
        [JsonPropertyName("multiplier")]
        public int Multiplier { get; set; }

        [JsonPropertyName("net_income")]
        public long NetIncome { get; set; }

        [JsonPropertyName("net_revenue")]
        public long NetRevenue { get; set; }

        /// <summary>
        /// A plain int here, whereas the root's head_count key is a list of HeadCount entries.
        /// </summary>
        [JsonPropertyName("head_count")]
        public int HeadCountValue { get; set; }

        [JsonPropertyName("report_type")]
        public string? ReportType { get; set; }
    }
}
