/*
 * Holds one row of a file list: a fixed number and path with its file name, plus format, state and
 * detail text that notify the view.
 */
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoConverterJP.Engine;
using GeoConverterJP.Services;

namespace GeoConverterJP.ViewModels;

public partial class UgcFileRow : ObservableObject
{
    public required int Number { get; init; }
    public required string File { get; init; }
    public string Name => Path.GetFileName(File);
    [ObservableProperty] private string format = "";
    [ObservableProperty] private string state = "";
    [ObservableProperty] private string detail = "";
}
