/*
 * Drives the detailed download of NAV invoice data for one invoice direction or for both, and
 * exposes the progress as bindable properties. The constructor reads the NAV technical user
 * through the connection string and builds the NAV and download services from it. The start, pause
 * and retry commands call that service. Its events are marshalled onto the UI dispatcher and
 * update the counters between full statistics reloads. A cancellation token source lives only for
 * the length of one download run and is shared by the start and pause commands. If no technical
 * user is found, the download service stays null and the counts stay at zero, so the start and
 * retry commands stay disabled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Services;
using WpfApp = System.Windows.Application;

namespace NortaLio.ViewModels
{
    /// <summary>
    /// ViewModel for NAV detailed invoice data download from workflow
    /// </summary>
    public partial class NavInvoiceDetailedDownloadViewModel : ObservableObject
    {
        /// <summary>
        /// Used to look up the technical user, and passed on to the download service.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Null when no technical user was found, which is why LoadStatisticsAsync returns early.
        /// </summary>
        private readonly NavInvoiceDetailedDownloadService _downloadService;
        /// <summary>
        /// Created at the start of each run and disposed and nulled in its finally block;
        /// PauseDownload cancels it through a null-conditional call, so a pause outside a run does
        /// nothing.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        
        /// <summary>
        /// "BOTH" makes statistics, download and retry call the service twice, OUTBOUND then
        /// INBOUND; any other value is passed to the service unchanged. A change reloads the
        /// statistics.
        /// </summary>
        [ObservableProperty]
        private string _invoiceDirection = "BOTH";
        
        [ObservableProperty]
        private int _totalInvoices;
        
        /// <summary>
        /// Together with IsDownloading, decides whether the start command can run.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartDownloadCommand))]
        private int _pendingInvoices;
        
        [ObservableProperty]
        private int _completedInvoices;
        
        /// <summary>
        /// Decides whether the retry command is enabled and what HasFailedInvoices returns.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RetryFailedCommand))]
        [NotifyPropertyChangedFor(nameof(HasFailedInvoices))]
        private int _failedInvoices;
        
        /// <summary>
        /// Last index reported by a progress event; the completion dialog shows it as the number of
        /// downloaded invoices.
        /// </summary>
        [ObservableProperty]
        private int _currentInvoiceIndex;
        
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CurrentInvoiceDisplay))]
        private string _currentInvoiceNumber = string.Empty;
        
        /// <summary>
        /// Gates all three commands and changes both workflow state texts.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartDownloadCommand))]
        [NotifyCanExecuteChangedFor(nameof(PauseDownloadCommand))]
        [NotifyCanExecuteChangedFor(nameof(RetryFailedCommand))]
        [NotifyPropertyChangedFor(nameof(WorkflowStateText))]
        [NotifyPropertyChangedFor(nameof(WorkflowStateDescription))]
        private bool _isDownloading;

        /// <summary>
        /// Reported by status events; zero while downloading is shown as the database write or
        /// waiting state.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActiveWorkers))]
        [NotifyPropertyChangedFor(nameof(WorkflowStateText))]
        [NotifyPropertyChangedFor(nameof(WorkflowStateDescription))]
        private int _activeWorkerCount;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WorkflowStateDescription))]
        private int _remainingInvoiceCount;

        /// <summary>
        /// When true, it takes precedence over every other state text.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WorkflowStateText))]
        [NotifyPropertyChangedFor(nameof(WorkflowStateDescription))]
        private bool _isPausePending;
        
        [ObservableProperty]
        private double _progressPercentage;
        
        [ObservableProperty]
        private TimeSpan _estimatedTimeRemaining;
        
        [ObservableProperty]
        private double _downloadSpeed;
        
        [ObservableProperty]
        private string _statusMessage = "Készen áll a letöltésre";
        
        [ObservableProperty]
        private string _navEnvironment;
        
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(QueuePercentage))]
        private int _queueSize;
        
        /// <summary>
        /// Default denominator for QueuePercentage; 250 queued of 1000 gives 25.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(QueuePercentage))]
        private int _queueCapacity = 1000;
        
        public NavInvoiceDetailedDownloadViewModel(string connectionString)
        {
            _connectionString = connectionString;
            
            // Without a technical user, the method returns before any events are subscribed or
            // statistics are loaded.
            var technicalUser = Services.NavTechnicalUserService.GetTechnicalUser(_connectionString);
            if (technicalUser == null)
            {
                StatusMessage = "HIBA: Nincs NAV technikai felhasználó beállítva!";
                _downloadService = null;
                return;
            }
            
            var navConfig = NAVConfiguration.CreateFromTechnicalUser(technicalUser);
            // Only the exact value "TEST" selects test mode for the NAV service.
            bool isTestMode = technicalUser.Environment == "TEST";
            
            var navService = new NAVService(navConfig, isTestMode);
            _downloadService = new NavInvoiceDetailedDownloadService(_connectionString, navService);
            
            _downloadService.ProgressChanged += OnProgressChanged;
            _downloadService.InvoiceDownloaded += OnInvoiceDownloaded;
            _downloadService.InvoiceDownloadError += OnInvoiceDownloadError;
            _downloadService.DownloadStatusChanged += OnDownloadStatusChanged;
            
            NavEnvironment = technicalUser.Environment;
            
            // Not awaited; LoadStatisticsAsync catches its own exceptions and reports them in
            // StatusMessage.
            _ = LoadStatisticsAsync();
        }
        
        /// <summary>
        /// Toolkit hook generated for the InvoiceDirection property and called after the value
        /// changes.
        /// </summary>
        partial void OnInvoiceDirectionChanged(string value)
        {
            _ = LoadStatisticsAsync();
        }
        
        /// <summary>
        /// Overwrites all four counters with stored values. For BOTH the two directions are queried
        /// one after the other and summed: outbound pending 3 plus inbound pending 4 gives 7. If a
        /// query throws, the counters keep their earlier values and only the status message
        /// changes.
        /// </summary>
        private async Task LoadStatisticsAsync()
        {
            if (_downloadService == null) return;
            
            try
            {
                // Handle BOTH case by combining outbound and inbound statistics
                if (InvoiceDirection == "BOTH")
                {
                    var statsOutbound = await _downloadService.GetStatisticsAsync("OUTBOUND");
                    var statsInbound = await _downloadService.GetStatisticsAsync("INBOUND");
                    
                    TotalInvoices = statsOutbound.TotalCount + statsInbound.TotalCount;
                    PendingInvoices = statsOutbound.PendingCount + statsInbound.PendingCount;
                    CompletedInvoices = statsOutbound.CompletedCount + statsInbound.CompletedCount;
                    FailedInvoices = statsOutbound.FailedCount + statsInbound.FailedCount;
                }
                else
                {
                    var stats = await _downloadService.GetStatisticsAsync(InvoiceDirection);
                    TotalInvoices = stats.TotalCount;
                    PendingInvoices = stats.PendingCount;
                    CompletedInvoices = stats.CompletedCount;
                    FailedInvoices = stats.FailedCount;
                }
                
                StatusMessage = $"Összesen: {TotalInvoices} számla | Letöltendő: {PendingInvoices} db";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hiba a statisztikák betöltésekor: {ex.Message}";
            }
        }
        
        [RelayCommand(CanExecute = nameof(CanStartDownload))]
        private async Task StartDownloadAsync()
        {
            // Set before anything is awaited so that start and retry are disabled and pause is
            // enabled at once.
            IsDownloading = true;
            _cancellationTokenSource = new CancellationTokenSource();
            
            try
            {
                StatusMessage = "Részletes adatok letöltése folyamatban...";
                
                // Handle BOTH case by downloading outbound and inbound separately
                if (InvoiceDirection == "BOTH")
                {
                    StatusMessage = "Kimenő számlák letöltése folyamatban...";
                    // For BOTH, outbound is downloaded completely before inbound begins.
                    await _downloadService.StartDownloadAsync("OUTBOUND", _cancellationTokenSource.Token);
                    
                    // A pause during the outbound pass skips the inbound pass.
                    if (!_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        StatusMessage = "Bejövő számlák letöltése folyamatban...";
                        await _downloadService.StartDownloadAsync("INBOUND", _cancellationTokenSource.Token);
                    }
                }
                else
                {
                    await _downloadService.StartDownloadAsync(InvoiceDirection, _cancellationTokenSource.Token);
                }
                
                // The service may return normally after cancellation, so the token, not an
                // exception, decides between the paused and finished messages.
                if (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    StatusMessage = "Letöltés szüneteltetve.";
                }
                else
                {
                    StatusMessage = "Letöltés befejezve!";
                    Dialog.Info($"A részletes adatok letöltése sikeresen befejeződött!\n\n" +
                            $"Letöltött számlák: {CurrentInvoiceIndex} db", "Letöltés kész");
                }
                
                // Replaces the event-driven counter changes with the stored counts; the exception
                // paths skip this reload.
                await LoadStatisticsAsync();
            }
            catch (OperationCanceledException) when (_cancellationTokenSource?.IsCancellationRequested ?? false)
            {
                StatusMessage = "Letöltés szüneteltetve.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Hiba: {ex.Message}";
                Dialog.Error($"Hiba történt a letöltés során:\n\n{ex.Message}", "Hiba");
            }
            finally
            {
                // Clearing the flag re-evaluates all three commands. The source is nulled after
                // disposal so that a later pause finds nothing to cancel.
                IsDownloading = false;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }
        
        /// <summary>
        /// Only requests cancellation; the running StartDownloadAsync sets the final paused message
        /// once the service returns or throws.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPauseDownload))]
        private void PauseDownload()
        {
            _cancellationTokenSource?.Cancel();
            StatusMessage = "Letöltés szüneteltetése...";
        }
        
        /// <summary>
        /// Asks the service to reset failed invoices per direction, then reloads the counts, which
        /// can enable the start command. It does not start a download.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRetryFailed))]
        private async Task RetryFailedAsync()
        {
            try
            {
                // Handle BOTH case by retrying both outbound and inbound failed invoices
                if (InvoiceDirection == "BOTH")
                {
                    await _downloadService.RetryFailedInvoicesAsync("OUTBOUND");
                    await _downloadService.RetryFailedInvoicesAsync("INBOUND");
                }
                else
                {
                    await _downloadService.RetryFailedInvoicesAsync(InvoiceDirection);
                }
                await LoadStatisticsAsync();
                Dialog.Info("A hibás számlák újrapróbálásra lettek beállítva.", "Sikeres művelet");
            }
            catch (Exception ex)
            {
                Dialog.Error($"Hiba történt: {ex.Message}", "Hiba");
            }
        }
        
        /// <summary>
        /// Start needs pending work, retry needs failures, and neither can run while a download is
        /// running; pause is available only during a run.
        /// </summary>
        private bool CanStartDownload() => !IsDownloading && PendingInvoices > 0;
        private bool CanPauseDownload() => IsDownloading;
        private bool CanRetryFailed() => !IsDownloading && FailedInvoices > 0;
        
        /// <summary>
        /// Service events can arrive off the UI thread. BeginInvoke at Background priority queues
        /// the property updates on the application dispatcher without blocking the caller.
        /// </summary>
        private void OnProgressChanged(object sender, NavInvoiceDetailedDownloadService.DownloadProgressEventArgs e)
        {
            WpfApp.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                CurrentInvoiceIndex = e.CurrentIndex;
                CurrentInvoiceNumber = e.InvoiceNumber;
                ProgressPercentage = e.ProgressPercentage;
                DownloadSpeed = e.DownloadSpeed;
                EstimatedTimeRemaining = e.EstimatedTimeRemaining;
                StatusMessage = $"Letöltés: {e.InvoiceNumber} ({e.CurrentIndex}/{e.TotalCount})";
            }));
        }
        
        private void OnInvoiceDownloaded(object sender, NavInvoiceDetailedDownloadService.InvoiceDownloadedEventArgs e)
        {
            WpfApp.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Between reloads, each success moves one invoice from pending to completed, which
                // can disable the start command once the pending count reaches zero.
                CompletedInvoices++;
                PendingInvoices--;
            }));
        }
        
        private void OnInvoiceDownloadError(object sender, NavInvoiceDetailedDownloadService.InvoiceDownloadErrorEventArgs e)
        {
            WpfApp.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Each failure moves one invoice from pending to failed, which can make the retry
                // command available once the run ends.
                FailedInvoices++;
                PendingInvoices--;
            }));
        }
        
        private void OnDownloadStatusChanged(object sender, NavInvoiceDetailedDownloadService.DownloadStatusEventArgs e)
        {
            WpfApp.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Copies the whole status snapshot from the service, including the state flags
                // that feed the workflow texts.
                StatusMessage = e.Message;
                ActiveWorkerCount = e.ActiveWorkerCount;
                RemainingInvoiceCount = e.RemainingInvoiceCount;
                IsPausePending = e.PausePending;
                QueueSize = e.QueueSize;
            }));
        }

        /// <summary>
        /// Computed properties that refresh through the NotifyPropertyChangedFor attributes on
        /// their source fields.
        /// </summary>
        public bool HasFailedInvoices => FailedInvoices > 0;
        public bool HasActiveWorkers => ActiveWorkerCount > 0;
        public string CurrentInvoiceDisplay => string.IsNullOrWhiteSpace(CurrentInvoiceNumber)
            ? "Még nincs aktuális számla"
            : CurrentInvoiceNumber;
        /// <summary>
        /// A pending pause takes precedence; while downloading, zero active workers means the run
        /// is writing to the database or waiting; otherwise the view is ready.
        /// </summary>
        public string WorkflowStateText => IsPausePending
            ? "Szüneteltetés folyamatban"
            : IsDownloading
                ? (HasActiveWorkers ? "Letöltés folyamatban" : "Adatbázis írás / várakozás")
                : "Készen áll";
        public string WorkflowStateDescription => IsPausePending
            ? "Az új NAV lekérések leálltak, a rendszer a futó műveletek lezárására vár."
            : IsDownloading
                ? $"Aktív NAV kérések: {ActiveWorkerCount} | Hátralévő sorban/pufferben: {RemainingInvoiceCount}"
                : "Indítás után itt jelenik meg a letöltés aktuális állapota.";
        /// <summary>
        /// A capacity of zero or less yields 0 instead of dividing by it.
        /// </summary>
        public double QueuePercentage => QueueCapacity > 0
            ? (double)QueueSize / QueueCapacity * 100
            : 0;
    }
}
