/*
 * Which controls show and whether the draft is snapshotted at construction depend on the mode. In
 * input mode, the cancel button and any other close both run through Cancel. In output mode, the
 * apply button only closes the window. The _closedByButton flag is set by each button before it
 * closes the window, so the Closing handler does nothing more.
 */
using Avalonia.Controls;
using GeoConverterJP.ViewModels;

namespace GeoConverterJP.Views.Dialogs;

public partial class AdditionalInfoWindow : Window
{
    private readonly FileConversionViewModel? _vm;
    /// <summary>
    /// 入力の不足情報指定 または 出力の不足情報指定 のどちらで開いたか
    /// </summary>
    private readonly Mode _mode;

    /// <summary>
    /// Set after the clear command runs, so that Cancel restores and re-applies the draft even if
    /// it no longer differs from the snapshot.
    /// </summary>
    private bool _appliedInWindow;

    private bool _closedByButton;

    public AdditionalInfoWindow() : this(null, Mode.Input)
    {
    }

    public AdditionalInfoWindow(FileConversionViewModel? vm, Mode mode)
    {
        _vm = vm;
        _mode = mode;
        DataContext = vm is null ? null : new AdditionalInfoViewModel(vm);

        InitializeComponent();

        if (mode == Mode.Output)
        {
            Title = "出力の不足情報（.acrs）";
            headingText.Text = Title;
            inputPanel.IsVisible = false;
            outputPanel.IsVisible = true;
            cancelButton.IsVisible = false;
            applyButton.Content = "閉じる";
        }
        else
        {
            vm?.SnapshotDraft();
        }

        Closing += (_, e) =>
        {
            if (_mode == Mode.Input && !_closedByButton && _vm != null)
            {
                Cancel();
            }
        };
    }

    private void Cancel()
    {
        if (_vm == null)
        {
            return;
        }

        // When the draft is unchanged and nothing was cleared, Cancel does nothing.
        if (_vm.DraftChangedSinceSnapshot || _appliedInWindow)
        {
            _vm.RestoreDraft();
            if (_appliedInWindow)
            {
                _vm.ApplyDraftCommand.Execute(null);
            }
        }
    }

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _closedByButton = true;
        Cancel();
        Close();
    }

    private void OnApply(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Set before Close so the Closing handler does not revert the draft just applied.
        _closedByButton = true;
        if (_mode == Mode.Input)
        {
            _vm?.ApplyDraftCommand.Execute(null);
        }
        Close();
    }

    private void OnClear(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _vm?.ClearDraftCommand.Execute(null);
        _appliedInWindow = true;
    }
}
