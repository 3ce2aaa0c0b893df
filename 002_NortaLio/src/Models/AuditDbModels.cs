/*
 * Holds plain data shapes for audit XML imports (company header fields, an import-run record, a
 * journal list entry) and a bindable export settings object. AuditXmlExportConfig raises
 * PropertyChanged through SetField, which skips unchanged values, so bound views refresh only on
 * real changes. Three view options act like radio buttons. Switching one on clears the other two
 * by writing their backing fields directly, with one change notification for each option cleared.
 * Switching one off touches nothing else, so all three can end up off. The nine table flags are
 * independent of each other and of the view options.
 */
using System;

namespace NortaLio.Models
{
    /// <summary>
    /// Company header record. Every text field starts as an empty string rather than null, while
    /// the two period dates stay nullable so an unset bound remains null instead of
    /// DateTime.MinValue.
    /// </summary>
    public class AuditXmlCegadatok
    {
        public string Nev { get; set; } = string.Empty;
        public string Adoszam { get; set; } = string.Empty;
        public DateTime? KezdoDatum { get; set; }
        public DateTime? VegsoDatum { get; set; }
        public string Penznem { get; set; } = string.Empty;
        public string PenzEgyseg { get; set; } = string.Empty;
        public string Orszag { get; set; } = string.Empty;
        public string Telepules { get; set; } = string.Empty;
        public string Irszam { get; set; } = string.Empty;
        public string KozterNev { get; set; } = string.Empty;
        public string KozterJell { get; set; } = string.Empty;
        public string Hazszam { get; set; } = string.Empty;
        public string Epulet { get; set; } = string.Empty;
        public string Lepcsohaz { get; set; } = string.Empty;
        public string Emelet { get; set; } = string.Empty;
        public string Ajto { get; set; } = string.Empty;
        public string Kapcsolattarto { get; set; } = string.Empty;
        public string Telefonszam { get; set; } = string.Empty;
    }

    /// <summary>
    /// One import-run record. Start and finish are nullable, so a run can be recorded before
    /// BetoltesBefejezese is known.
    /// </summary>
    public class AuditXmlBetoltes
    {
        public int Id { get; set; }
        public DateTime? BetoltesInditasa { get; set; }
        public DateTime? BetoltesBefejezese { get; set; }
        public string Fajlnev { get; set; } = string.Empty;
        public string Statusz { get; set; } = string.Empty;
        public string Uzenet { get; set; } = string.Empty;
    }

    public class AuditJournalItem
    {
        public int? Kod { get; set; }
        public string Nev { get; set; } = string.Empty;

        /// <summary>
        /// With a code, the text is the code, an en dash, then the name: Kod 381 and Nev "Bank"
        /// give "381 – Bank". With no code, only the name is shown.
        /// </summary>
        public string DisplayName =>
            Kod.HasValue ? $"{Kod} – {Nev}" : Nev;
    }

    /// <summary>
    /// Exportálási beállítások az AuditDB-ből XML-be.
    /// Kiindulásból minden ki van pipálva, kivéve az ExportTeljesViewKtsa és az ExportNoMainView opciót.
    /// </summary>
    public class AuditXmlExportConfig : System.ComponentModel.INotifyPropertyChanged
    {
        // --- Nézet-export blokk: ExportTeljesView, ExportTeljesViewKtsa és ExportNoMainView egymást kizárják (rádiógomb-viselkedés) ---
        public bool ExportTeljesView
        {
            get => _exportTeljesView;
            set
            {
                // SetField returns false for an unchanged value, so setting true again neither
                // raises an event nor re-clears the other options.
                if (!SetField(ref _exportTeljesView, value)) return;
                if (value)
                {
                    // The other options are cleared through their backing fields, not their
                    // setters, so no setter runs recursively. Each cleared option raises one
                    // notification, after this property's own.
                    if (_exportTeljesViewKtsa)
                    {
                        _exportTeljesViewKtsa = false;
                        OnPropertyChanged(nameof(ExportTeljesViewKtsa));
                    }
                    if (_exportNoMainView)
                    {
                        _exportNoMainView = false;
                        OnPropertyChanged(nameof(ExportNoMainView));
                    }
                }
            }
        }

        public bool ExportTeljesViewKtsa
        {
            get => _exportTeljesViewKtsa;
            set
            {
                if (!SetField(ref _exportTeljesViewKtsa, value)) return;
                if (value)
                {
                    if (_exportTeljesView)
                    {
                        _exportTeljesView = false;
                        OnPropertyChanged(nameof(ExportTeljesView));
                    }
                    if (_exportNoMainView)
                    {
                        _exportNoMainView = false;
                        OnPropertyChanged(nameof(ExportNoMainView));
                    }
                }
            }
        }
        
        // --- Statikus táblák blokkja ---
        public bool ExportCegadatok      { get => _exportCegadatok;       set => SetField(ref _exportCegadatok, value); }
        /// <summary>
        /// These table flags have no cross-effects: each stores its value and raises its own event
        /// only when the value differs.
        /// </summary>
        public bool ExportXmladatok      { get => _exportXmladatok;       set => SetField(ref _exportXmladatok, value); }
        public bool ExportEllenorzes     { get => _exportEllenorzes;      set => SetField(ref _exportEllenorzes, value); }
        public bool ExportParamSzamlaszamok { get => _exportParamSzamlaszamok; set => SetField(ref _exportParamSzamlaszamok, value); }
        public bool ExportNaplok         { get => _exportNaplok;          set => SetField(ref _exportNaplok, value); }
        public bool ExportIdoszakok      { get => _exportIdoszakok;       set => SetField(ref _exportIdoszakok, value); }
        public bool ExportSzamlaszamok   { get => _exportSzamlaszamok;    set => SetField(ref _exportSzamlaszamok, value); }
        public bool ExportPartnerek      { get => _exportPartnerek;       set => SetField(ref _exportPartnerek, value); }
        public bool ExportRogzitok       { get => _exportRogzitok;        set => SetField(ref _exportRogzitok, value); }


        // --- backing fields ---
        private bool _exportTeljesView = true;
        /// <summary>
        /// Stays false like _exportNoMainView, so with _exportTeljesView true the view group starts
        /// with exactly one option on.
        /// </summary>
        private bool _exportTeljesViewKtsa;
        private bool _exportCegadatok = true;
        private bool _exportXmladatok = true;
        private bool _exportEllenorzes = true;
        private bool _exportParamSzamlaszamok = true;
        private bool _exportNaplok = true;
        private bool _exportIdoszakok = true;
        private bool _exportSzamlaszamok = true;
        private bool _exportPartnerek = true;
        private bool _exportRogzitok = true;

        private bool _exportNoMainView;
        public bool ExportNoMainView
        {
            get => _exportNoMainView;
            set
            {
                // Third member of the exclusive view group: turning it on clears both full-view
                // options, each with its own notification.
                if (!SetField(ref _exportNoMainView, value)) return;
                if (value)
                {
                    if (_exportTeljesView)
                    {
                        _exportTeljesView = false;
                        OnPropertyChanged(nameof(ExportTeljesView));
                    }
                    if (_exportTeljesViewKtsa)
                    {
                        _exportTeljesViewKtsa = false;
                        OnPropertyChanged(nameof(ExportTeljesViewKtsa));
                    }
                }
            }
        }

        /// <summary>
        /// With no subscribers, OnPropertyChanged's null-conditional invoke makes raising this a
        /// no-op.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass nothing, while
        /// cross-clearing code passes nameof of the option it changed.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        protected bool SetField<T>(ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // For bool the default comparer is a plain value compare, so assigning the current
            // value returns false and raises nothing.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            // The field is written before the event fires, so handlers reading the property see
            // the new value.
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
