// Stand-in for the Ookii.Dialogs.Wpf dialogs that TopologyCheckerUI uses, shown with WPF's own dialogs.
using System.Windows;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public enum ButtonType { Ok, Yes, No, Cancel }

public enum TaskDialogIcon { Custom, Warning, Error, Information }

public sealed class TaskDialogButton(ButtonType buttonType)
{
    public ButtonType ButtonType { get; } = buttonType;

    public bool Default { get; set; }
}

public sealed class TaskDialog
{
    public string? Content { get; set; }
    public string? WindowTitle { get; set; }
    /// <summary>
    /// CenterParent is ignored in this stub, whereas Ookii centers the dialog on its owner.
    /// </summary>
    public bool CenterParent { get; set; }
    public TaskDialogIcon MainIcon { get; set; }
    public List<TaskDialogButton> Buttons { get; } = new();

    /// <summary>Shows a message box and returns the button pressed, or null where it has none of the dialog's buttons.</summary>
    public TaskDialogButton? ShowDialog(Window? owner)
    {
        bool Has(ButtonType type) => Buttons.Any(b => b.ButtonType == type);
        // Ookii's TaskDialog shows exactly the listed buttons; this stub maps them onto the
        // nearest MessageBox set, so a lone No becomes OK and an Ok beside Yes is dropped.
        var button = Has(ButtonType.Yes)
            ? (Has(ButtonType.Cancel) ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo)
            : (Has(ButtonType.Cancel) ? MessageBoxButton.OKCancel : MessageBoxButton.OK);
        var image = MainIcon switch
        {
            TaskDialogIcon.Warning => MessageBoxImage.Warning,
            TaskDialogIcon.Error => MessageBoxImage.Error,
            TaskDialogIcon.Information => MessageBoxImage.Information,
            _ => MessageBoxImage.None
        };
        var defaultResult = Buttons.FirstOrDefault(b => b.Default)?.ButtonType switch
        {
            ButtonType.Ok => MessageBoxResult.OK,
            ButtonType.Yes => MessageBoxResult.Yes,
            ButtonType.No => MessageBoxResult.No,
            ButtonType.Cancel => MessageBoxResult.Cancel,
            _ => MessageBoxResult.None
        };
        var result = owner != null
            ? MessageBox.Show(owner, Content, WindowTitle, button, image, defaultResult)
            : MessageBox.Show(Content, WindowTitle, button, image, defaultResult);
        ButtonType? pressed = result switch
        {
            MessageBoxResult.OK => ButtonType.Ok,
            MessageBoxResult.Yes => ButtonType.Yes,
            MessageBoxResult.No => ButtonType.No,
            MessageBoxResult.Cancel => ButtonType.Cancel,
            _ => null
        };
        return Buttons.FirstOrDefault(b => b.ButtonType == pressed);
    }
}

public sealed class VistaFolderBrowserDialog
{
    public bool ShowNewFolderButton { get; set; }
    public Environment.SpecialFolder RootFolder { get; set; }
    public string? SelectedPath { get; set; }

    public bool? ShowDialog(Window? owner)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = SelectedPath ?? Environment.GetFolderPath(RootFolder) };
        var result = dialog.ShowDialog(owner);
        if (result == true)
            SelectedPath = dialog.FolderName;
        return result;
    }
}
