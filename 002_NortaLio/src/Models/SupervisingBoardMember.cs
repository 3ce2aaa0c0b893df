/*
 * Supervisory board member record from JSON, holding the member's name, mother's name and address,
 * a separate set of delivery name, mother and address fields, start and end dates and comments.
 */
using System.Text.Json.Serialization;

namespace NortaLio.Models
{
    public class SupervisingBoardMember
    {
        [JsonPropertyName("change")]
        public string? Change { get; set; }

        [JsonPropertyName("insertion")]
        public string? Insertion { get; set; }

        /// <summary>
        /// Dates remain strings, and no ordering between start and end is enforced here.
        /// </summary>
        [JsonPropertyName("start_date")]
        public string? StartDate { get; set; }

        [JsonPropertyName("end_date")]
        public string? EndDate { get; set; }

        [JsonPropertyName("comments")]
        public List<string>? Comments { get; set; }

        [JsonPropertyName("board_members_name")]
        public string? BoardMembersName { get; set; }

        [JsonPropertyName("board_members_mother")]
        public string? BoardMembersMother { get; set; }

        [JsonPropertyName("board_members_address")]
        public string? BoardMembersAddress { get; set; }

        /// <summary>
        /// Delivery fields bind their own delivery_ keys and are filled independently of the board
        /// member fields.
        /// </summary>
        [JsonPropertyName("delivery_name")]
        public string? DeliveryName { get; set; }

        [JsonPropertyName("delivery_mother")]
        public string? DeliveryMother { get; set; }

        [JsonPropertyName("delivery_address")]
        public string? DeliveryAddress { get; set; }

        [JsonPropertyName("sub_heading_number")]
        public int SubHeadingNumber { get; set; }
    }
}
