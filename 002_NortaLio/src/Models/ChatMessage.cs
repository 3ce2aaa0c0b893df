/*
 * Chat message whose content and streaming flag raise change notifications through
 * CommunityToolkit source generators, while attached local results (table, Markdown, result
 * handle) are kept out of JSON.
 */
using System;
using System.Data;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaLio.Models
{
    public partial class ChatMessage : ObservableObject
    {
        public string Role { get; set; } = string.Empty;
        [ObservableProperty]
        private string _content = string.Empty;
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>
        /// Setting LocalTable also notifies HasLocalTable so bindings on the flag refresh; the
        /// Markdown and result-handle fields below pair with their flags the same way.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasLocalTable))]
        [property: JsonIgnore]
        private DataTable? _localTable;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasLocalMarkdown))]
        [property: JsonIgnore]
        private string? _localMarkdown;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasLocalResult))]
        [property: JsonIgnore]
        private string? _localResultHandle;

        [ObservableProperty]
        private bool _isStreaming;

        [JsonIgnore]
        public bool HasLocalTable => LocalTable is not null;

        [JsonIgnore]
        public bool HasLocalMarkdown => LocalMarkdown is not null;

        [JsonIgnore]
        public bool HasLocalResult => LocalResultHandle is not null;

        public ChatMessage() { }

        public ChatMessage(string role, string content)
        {
            Role = role;
            // Writes the backing field directly, so construction raises no PropertyChanged for
            // Content.
            _content = content;
        }
    }
}
