/*
 * Code-behind for the AI assistant panel: it builds its view model from services in the app
 * container, hands the view model's quota service to the usage banner, and routes button clicks to
 * view-model methods and commands. It tracks each chat message's PropertyChanged through a
 * HashSet. When a non-assistant message arrives it scrolls to the end, and when an assistant reply
 * finishes streaming it scrolls to that reply's top. On the first Loaded it binds to the host
 * window. When that window closes it releases its subscriptions and the DataContext, and when the
 * open company file changes it may close the window.
 */
using NortaLio.Helpers;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using EvraTia.Shared.Library.Services;
using NortaLio.Models;
using NortaLio.Services.Interfaces;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using NortaLio.Services;
namespace NortaLio.Views
{
    public partial class AiAssistantView : UserControl, IContextHelpProvider
    {
        /// <summary>
        /// Host window captured on the first Loaded. While it is non-null, the Closed and settings
        /// handlers are attached, so a later Loaded does not attach them twice.
        /// </summary>
        private Window _ownerWindow;
        public string DocumentationPath => "ai/ai_assistant/";
        /// <summary>
        /// Messages that currently have Message_PropertyChanged attached. The results of Add and
        /// Remove decide whether to attach or detach, so no message is subscribed twice.
        /// </summary>
        private readonly HashSet<ChatMessage> _observedMessages = [];

        public AiAssistantView()
        {
            InitializeComponent();
            var dbService = App.Current.Services.GetRequiredService<IDatabaseService>();
            var apiService = App.Current.Services.GetRequiredService<RenbeToApiService>();
            this.DataContext = new AiAssistantViewModel(dbService, apiService);

            // The block subscribes to later collection changes and also to messages already
            // present, so no message goes untracked.
            if (DataContext is AiAssistantViewModel viewModel)
            {
                viewModel.Messages.CollectionChanged += Messages_CollectionChanged;
                foreach (var message in viewModel.Messages)
                    ObserveMessage(message);
                UsageBanner.ApiService = viewModel.QuotaApiService;
            }

            this.Loaded += View_Loaded;
        }

        private void View_Loaded(object sender, RoutedEventArgs e)
        {
            InputTextBox.Focus();

            // Setup runs once per host window: Loaded can fire again when the control is
            // re-attached, and a control not yet inside a window has nothing to bind to.
            if (_ownerWindow is not null || Window.GetWindow(this) is not Window window)
                return;

            _ownerWindow = window;
            _ownerWindow.Closed += Window_Closed;
            // This is a weak subscription filtered to OpenCompanyFilePath, so the long-lived
            // settings object does not keep this view alive. Window_Closed removes it.
            PropertyChangedEventManager.AddHandler(AppSettings.Instance, OpenCompanyFilePath_Changed, nameof(AppSettings.OpenCompanyFilePath));
        }

        private void OpenCompanyFilePath_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only reacts when the view model no longer matches the open company. It then drops
            // the company context and closes the host window, which in turn runs Window_Closed.
            if (DataContext is AiAssistantViewModel viewModel && !viewModel.IsCurrentCompany)
            {
                viewModel.InvalidateCompanyContext();
                _ownerWindow?.Close();
            }
        }

        private void UsageBanner_UsageLoaded(object? sender, OpenAiUsageData usage)
        {
            (DataContext as AiAssistantViewModel)?.ApplyUsageModel(usage);
        }

        private void DataSharing_Click(object sender, RoutedEventArgs e)
        {
            // Sharing settings can only be edited while the view model still belongs to the open
            // company.
            if (DataContext is not AiAssistantViewModel viewModel || !viewModel.IsCurrentCompany)
                return;

            var dialog = new AiDataSharingDialog(viewModel) { Owner = _ownerWindow };
            // A cancelled dialog, or one with no chosen policy, changes nothing.
            if (dialog.ShowDialog() != true || dialog.Policy is null)
                return;

            try
            {
                viewModel.ApplySharingSettings(dialog.Policy, dialog.Limit);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Dialog.Error("Az adatküldési beállítások mentése sikertelen.", "AI-adatküldés");
            }
        }

        private async void ShareLocalResult_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext identifies the chat message whose result is offered
            // for sharing.
            if (DataContext is not AiAssistantViewModel viewModel ||
                sender is not Button { DataContext: ChatMessage message })
                return;

            var result = viewModel.GetResultForApproval(message);
            // A null result means the message has no result that can be approved in the current
            // sharing mode, so only an info message is shown.
            if (result is null)
            {
                Dialog.Info("A kivonat az engedélyezett megosztási módokban, aktív eredményből nyitható meg.", "AI-adatküldés");
                return;
            }

            var dialog = new AiDataSharingDialog(viewModel.SharingCompanyLabel, result)
            {
                Owner = _ownerWindow
            };
            // The result is sent only when the dialog is confirmed and yields an extract.
            if (dialog.ShowDialog() == true && dialog.Extract is { } extract)
                await viewModel.ShareApprovedResultAsync(message, result, extract);
        }

        private void ExportLocalTable_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons bound to a message that carries a LocalTable open the export menu.
            if (DataContext is not AiAssistantViewModel viewModel ||
                sender is not Button { DataContext: ChatMessage { LocalTable: { } table } } button)
                return;

            // A new menu is built on each click and opened below the button. Its single item runs
            // the view model's export command with the table as parameter.
            var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var exportExcel = new MenuItem
            {
                Header = "Excel (.xlsx)",
                Command = viewModel.ExportTableToExcelCommand,
                CommandParameter = table
            };
            menu.Items.Add(exportExcel);
            menu.IsOpen = true;
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Detaches everything that the constructor and Loaded attached, then clears the owner
            // so that a later Loaded in another window runs the setup again.
            PropertyChangedEventManager.RemoveHandler(AppSettings.Instance, OpenCompanyFilePath_Changed, nameof(AppSettings.OpenCompanyFilePath));
            if (_ownerWindow is not null)
                _ownerWindow.Closed -= Window_Closed;
            _ownerWindow = null;

            if (DataContext is AiAssistantViewModel viewModel)
            {
                viewModel.InvalidateCompanyContext();
                viewModel.Messages.CollectionChanged -= Messages_CollectionChanged;
            }

            StopObservingMessages();
            // Clearing the banner's service and the DataContext drops this view's references to
            // the view model after the window is gone.
            UsageBanner.ApiService = null;
            DataContext = null;
        }

        private void Messages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A Reset carries no OldItems, so all tracked messages are unsubscribed at once.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                StopObservingMessages();

            if (e.OldItems is not null)
                foreach (ChatMessage message in e.OldItems)
                    if (_observedMessages.Remove(message))
                        message.PropertyChanged -= Message_PropertyChanged;

            if (e.NewItems is not null)
                foreach (ChatMessage message in e.NewItems)
                {
                    ObserveMessage(message);
                    // A nem asszisztenstől érkező üzeneteknél a beszélgetés aljáig görgetünk.
                    if (!string.Equals(message.Role, "assistant", StringComparison.Ordinal))
                        ScrollToEnd();
                }
        }

        private void ObserveMessage(ChatMessage message)
        {
            if (_observedMessages.Add(message))
                message.PropertyChanged += Message_PropertyChanged;
        }

        private void StopObservingMessages()
        {
            foreach (ChatMessage message in _observedMessages)
                message.PropertyChanged -= Message_PropertyChanged;
            _observedMessages.Clear();
        }

        private void Message_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not ChatMessage message || !string.Equals(message.Role, "assistant", StringComparison.Ordinal))
                return;

            // Fires once per finished assistant reply with non-blank content, and scrolls that
            // reply's top into view instead of the end.
            if (e.PropertyName == nameof(ChatMessage.IsStreaming) && !message.IsStreaming && !string.IsNullOrWhiteSpace(message.Content))
                ScrollMessageToTop(message);
        }

        /// <summary>
        /// Queued at Background priority so that it runs after pending layout of the newly added
        /// item.
        /// </summary>
        private void ScrollToEnd()
            => Dispatcher.InvokeAsync(
                () =>
                {
                    ChatScrollViewer.ScrollToEnd();
                },
                System.Windows.Threading.DispatcherPriority.Background);

        private void ScrollMessageToTop(ChatMessage message)
        {
            // Queued at Loaded priority. UpdateLayout then forces item containers to be generated
            // and arranged before the message's container is looked up.
            Dispatcher.InvokeAsync(() =>
            {
                if (ChatScrollViewer.Content is not ItemsControl itemsControl) return;

                itemsControl.UpdateLayout();

                // If the message has no container, nothing scrolls.
                if (itemsControl.ItemContainerGenerator.ContainerFromItem(message)
                    is not FrameworkElement container)
                    return;

                // TransformToAncestor throws for a container that is not connected to the visual
                // tree, so a container without a visual parent is skipped.
                if (System.Windows.Media.VisualTreeHelper.GetParent(container) is not System.Windows.Media.Visual)
                    return;
                var containerPos = container.TransformToAncestor(itemsControl).Transform(new Point(0, 0));

                // Leaves an 8-pixel margin above the message and clamps at 0. For example, a
                // container at Y = 5 gives offset 0, and one at Y = 300 gives 292.
                var offset = Math.Max(0, containerPos.Y - 8);
                ChatScrollViewer.ScrollToVerticalOffset(offset);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same help path that this view exposes through IContextHelpProvider.
            DocumentationHelper.Open(DocumentationPath);
        }
    }
}
