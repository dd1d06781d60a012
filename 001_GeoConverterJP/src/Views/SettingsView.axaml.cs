/*
 * Partial code-behind for the settings user control; here it only declares a nested enum that
 * lists the settings sections, with All placed first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GeoConverterJP.Core.Settings;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views.Dialogs;

namespace GeoConverterJP.Views;

public partial class SettingsView : UserControl
{
    public enum SettingsPart
    {
        All,
        General,
        Display,
        Map,
        Output,
    }
}
