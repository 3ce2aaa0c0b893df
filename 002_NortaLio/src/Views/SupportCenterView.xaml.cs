/*
 * Code-behind for a support-center control that takes its view model from the application's
 * service container and starts that view model's initialize command once the control has loaded.
 * The click handlers keep two separate attachment lists, one for creating and one for messages.
 * Each list's add handler passes the files picked in a multi-select dialog to the view model, and
 * each list's clear handler empties that list.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using NortaLio.ViewModels;

namespace NortaLio.Views;

/// <summary>Összesítő placeholder sor a mérlegképben.</summary>
public class SummaryLevel
{
    public int? Sorrend { get; set; }
    public string Szamlaszam { get; set; } = "";
    public string Nev { get; set; } = "";
}

public partial class SupportCenterView : UserControl
{
    public SupportCenterView()
    {
        InitializeComponent();
        DataContext = App.Current.Services.GetRequiredService<SupportCenterViewModel>();
        // Loaded can fire again if the control is re-added to the visual tree, so the initialize
        // command may run more than once.
        Loaded += async (_, _) =>
        {
            if (DataContext is SupportCenterViewModel vm)
                await vm.InitializeCommand.ExecuteAsync(null);
        };
    }

    private void BtnAddCreateAttachments_Click(object sender, RoutedEventArgs e)
    {
        // If DataContext was replaced with another type, the handler does nothing.
        if (DataContext is not SupportCenterViewModel vm) return;
        var dlg = new OpenFileDialog
        {
            Title = "Csatolmányok kiválasztása",
            Multiselect = true,
            Filter = "Minden fájl (*.*)|*.*"
        };
        // ShowDialog returns bool?, so only an explicit OK passes paths on; cancelling or closing
        // the dialog adds nothing.
        if (dlg.ShowDialog() == true)
            vm.AddCreateAttachments(dlg.FileNames);
    }

    private void BtnClearCreateAttachments_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SupportCenterViewModel vm) return;
        vm.CreateAttachments.Clear();
    }

    private void BtnAddMessageAttachments_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SupportCenterViewModel vm) return;
        var dlg = new OpenFileDialog
        {
            Title = "Üzenet csatolmány kiválasztása",
            Multiselect = true,
            Filter = "Minden fájl (*.*)|*.*"
        };
        if (dlg.ShowDialog() == true)
            vm.AddMessageAttachments(dlg.FileNames);
    }

    private void BtnClearMessageAttachments_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SupportCenterViewModel vm) return;
        vm.MessageAttachments.Clear();
    }
}
