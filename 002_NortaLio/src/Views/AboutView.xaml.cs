/*
 * Collects the facts shown on an About screen; the control sets a new view model as its data
 * context, and the view model fills every string once in its constructor. The build date is read
 * from the assembly file's header timestamp, then from the file's last write time, and otherwise
 * the current time is used.
 */
using System.Windows.Controls;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
namespace NortaLio.Views;
public partial class AboutView : UserControl
{
[System.Diagnostics.CodeAnalysis.RequiresAssemblyFiles]
public AboutView()
{
InitializeComponent();
DataContext = new AboutViewModel();
}
}
public partial class AboutViewModel : ObservableObject
{
private string _appVersion = string.Empty;
public string AppVersion { get => _appVersion; set => SetProperty(ref _appVersion, value); }
private string _dotNetVersion = string.Empty;
public string DotNetVersion { get => _dotNetVersion; set => SetProperty(ref _dotNetVersion, value); }
private string _osVersion = string.Empty;
public string OSVersion { get => _osVersion; set => SetProperty(ref _osVersion, value); }
private string _buildDate = string.Empty;
public string BuildDate { get => _buildDate; set => SetProperty(ref _buildDate, value); }
private string _copyrightText = string.Empty;
public string CopyrightText { get => _copyrightText; set => SetProperty(ref _copyrightText, value); }

[System.Diagnostics.CodeAnalysis.RequiresAssemblyFiles]
public AboutViewModel()
{
var assembly = Assembly.GetExecutingAssembly();
var version = assembly.GetName().Version;
// A null version leaves each part empty, so the text becomes "v..".
AppVersion = $"v{version?.Major}.{version?.Minor}.{version?.Build}";
DotNetVersion = RuntimeInformation.FrameworkDescription;
OSVersion = $"{Environment.OSVersion.VersionString} ({RuntimeInformation.OSArchitecture})";
var buildDate = GetBuildDate(assembly);
BuildDate = buildDate.ToString("yyyy. MM. dd.");
// The year is read when the view opens, so the notice shows the current year, not the build year.
int year = DateTime.Now.Year;
CopyrightText = $"© {year} Példa Informatika Bt. Minden jog fenntartva."; // Frissítve évre
}
[System.Diagnostics.CodeAnalysis.RequiresAssemblyFiles("Calls System.Reflection.Assembly.Location")]
private DateTime GetBuildDate(Assembly assembly)
{
    // Any exception is swallowed. A timestamp from the year 2000 or earlier is rejected, and the
    // fallbacks below are used.
    try { string? filePath = assembly.Location; if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath)) { var linkTime = RetrieveLinkerTimestamp(filePath); if (linkTime.HasValue && linkTime.Value.Year > 2000) return linkTime.Value; } } catch { }
    string? fallbackPath = assembly.Location;
    if (!string.IsNullOrEmpty(fallbackPath) && File.Exists(fallbackPath)) return File.GetLastWriteTime(fallbackPath);
    return DateTime.Now;
}
private DateTime? RetrieveLinkerTimestamp(string filePath)
{
    // Reads the first 2048 bytes and takes the 32-bit offset stored at byte 60. The seconds count
    // is read 8 bytes past that offset and treated as seconds since 1970 UTC. An offset beyond the
    // buffer makes ToInt32 throw, which returns null.
    try { var data = new byte[2048]; using (var fs = new FileStream(filePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite)) fs.Read(data, 0, 2048); int peHeaderOffset = BitConverter.ToInt32(data, 60); int timeDateStampOffset = BitConverter.ToInt32(data, peHeaderOffset + 8); return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(timeDateStampOffset).ToLocalTime(); } catch { return null; }
}
}
