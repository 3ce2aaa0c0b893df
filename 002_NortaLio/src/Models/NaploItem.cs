/*
 * Pairs a numeric code and a name for a selectable list. Items start selected, IsSelected raises
 * change notifications, and DisplayName joins the code and the name.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaLio.Models
{
    public class NaploItem : ObservableObject
    {
        public int Kod { get; set; }
        public string Nev { get; set; } = string.Empty;

        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public string DisplayName => $"{Kod} – {Nev}";
    }
}
