/*
 * Member record deserialized from JSON with name, mother's name, address and birth date, plus
 * start date, comments and the change and insertion strings.
 */
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    public class MemberDetail
    {
        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("comments")]
        public List<string>? Comments { get; set; }

        [JsonPropertyName("insertion")]
        public string? Insertion { get; set; }

        /// <summary>
        /// Unlike the int SubHeadingNumber, this heading number is a nullable string, so a missing
        /// key gives null while a missing sub-heading gives 0.
        /// </summary>
        [JsonPropertyName("member_heading_number")]
        public string? MemberHeadingNumber { get; set; }

        [JsonPropertyName("members_address")]
        public string? MembersAddress { get; set; }

        [JsonPropertyName("members_birth_date")]
        public string? MembersBirthDate { get; set; }

        [JsonPropertyName("members_mother")]
        public string? MembersMother { get; set; }

        [JsonPropertyName("members_name")]
        public string? MembersName { get; set; }

        [JsonPropertyName("start_date")]
        public string? StartDate { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }
}
