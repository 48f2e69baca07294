/*
 * Shows the app's modal windows, message boxes and file and folder pickers for view models, all
 * parented to one owner window. Owner falls back to the application's main window, so an instance
 * can be built before any window exists. ShowDialog and ShowMessageBox re-invoke themselves on the
 * owner's dispatcher when called from another thread, while the file and folder pickers call
 * ShowDialog directly on the calling thread.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;

namespace TopologyCheckerUI.Service
{
    class DialogService : IDialogService
    {
        /// <summary>
        /// May be null. It is only read through Owner, so the fallback always applies.
        /// </summary>
        private readonly Window _owner;

        public DialogService(Window owner)
        {
            _owner = owner;
        }

        public Window Owner
        {
            // Evaluated on every access, so with a null owner each dialog attaches to whatever
            // window is the main window at that moment.
            get { return _owner ?? Application.Current.MainWindow; }
        }

        public bool? ShowDialog(object viewModel, Type dialogType)
        {
            // Off the UI thread the call is replayed synchronously through the dispatcher. On the
            // replay CheckAccess is true, so the recursion stops after one level.
            if (Owner != null && !Owner.CheckAccess())
            {
                return Owner.Dispatcher.Invoke(() => ShowDialog(viewModel, dialogType));
            }

            // dialogType needs a public parameterless constructor and must derive from Window,
            // otherwise CreateInstance or the cast throws.
            var dialog = (Window)Activator.CreateInstance(dialogType);
            dialog.DataContext = viewModel;
            dialog.Owner = Owner;
            dialog.ShowInTaskbar = false;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Returns the window's DialogResult, which is false when the window is closed without
            // setting it.
            return dialog.ShowDialog();
        }

        public MessageBoxResult ShowMessageBox(string message, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            if (Owner != null && !Owner.CheckAccess())
            {
                return Owner.Dispatcher.Invoke(() => ShowMessageBox(message, button, icon, defaultResult));
            }

            var taskDialog = new TaskDialog
            {
                Content = message,
                WindowTitle = Properties.Resources.Title,
                CenterParent = true
            };

            // A button is marked Default only when defaultResult names it. A defaultResult that
            // matches none of the buttons leaves the dialog's own default. Unknown button values
            // fall through to a single OK button.
            switch (button)
            {
                case MessageBoxButton.OK:
                default:
                    taskDialog.Buttons.Add(new TaskDialogButton(ButtonType.Ok) { Default = defaultResult == MessageBoxResult.OK });
                    break;
                case MessageBoxButton.OKCancel:
                    taskDialog.Buttons.Add(new TaskDialogButton(ButtonType.Ok) { Default = defaultResult == MessageBoxResult.OK });
                    taskDialog.Buttons.Add(new TaskDialogButton(ButtonType.Cancel) { Default = defaultResult == MessageBoxResult.Cancel });
                    break;
                case MessageBoxButton.YesNoCancel:
                    taskDialog.Buttons.Add(new TaskDialogButton(ButtonType.Yes) { Default = defaultResult == MessageBoxResult.Yes });
                    taskDialog.Buttons.Add(new TaskDialogButton(ButtonType.No) { Default = defaultResult == MessageBoxResult.No });
                    taskDialog.Buttons.Add(new TaskDialogButton(ButtonType.Cancel) { Default = defaultResult == MessageBoxResult.Cancel });
                    break;
                case MessageBoxButton.YesNo:
                    taskDialog.Buttons.Add(new TaskDialogButton(ButtonType.Yes) { Default = defaultResult == MessageBoxResult.Yes });
                    taskDialog.Buttons.Add(new TaskDialogButton(ButtonType.No) { Default = defaultResult == MessageBoxResult.No });
                    break;
            }

            // Warning, Error and Information also cover their enum aliases (Exclamation; Hand and
            // Stop; Asterisk) because those share values. Question and None end up as Custom.
            switch (icon)
            {
                case MessageBoxImage.Warning:
                    taskDialog.MainIcon = TaskDialogIcon.Warning;
                    break;
                case MessageBoxImage.Error:
                    taskDialog.MainIcon = TaskDialogIcon.Error;
                    break;
                case MessageBoxImage.Information:
                    taskDialog.MainIcon = TaskDialogIcon.Information;
                    break;
                default:
                    taskDialog.MainIcon = TaskDialogIcon.Custom;
                    break;
            }

            var result = taskDialog.ShowDialog(Owner);
            if (result == null)
                return defaultResult;

            switch (result.ButtonType)
            {
                case ButtonType.Ok:
                    return MessageBoxResult.OK;
                case ButtonType.Yes:
                    return MessageBoxResult.Yes;
                case ButtonType.No:
                    return MessageBoxResult.No;
                case ButtonType.Cancel:
                    return MessageBoxResult.Cancel;
                // Any other button type also yields defaultResult.
                default:
                    return defaultResult;
            }
        }

        public string ShowOpenFileDialog(string filter, string defaultExt)
        {
            // The filter takes the usual pairs such as Text files|*.txt, and a null defaultExt
            // becomes empty. Anything but an explicit true, including cancel, returns null.
            var dialog = new OpenFileDialog { Filter = filter, DefaultExt = defaultExt ?? string.Empty };
            var result = dialog.ShowDialog(Owner);
            if (result == true)
            {
                return dialog.FileName;
            }
            return null;
        }

        public string[] ShowOpenFilesDialog(string filter, string defaultExt)
        {
            // Same contract as ShowOpenFileDialog, but returns every selected path, or null on
            // cancel.
            var dialog = new OpenFileDialog { Filter = filter, DefaultExt = defaultExt ?? string.Empty, Multiselect = true };
            var result = dialog.ShowDialog(Owner);
            if (result == true)
            {
                return dialog.FileNames;
            }
            return null;
        }

        public string ShowSaveFileDialog(string filter, string defaultExt, string defaultName)
        {
            // defaultName preselects the file name. Null becomes empty, so the box starts blank.
            var dialog = new SaveFileDialog { Filter = filter, DefaultExt = defaultExt, FileName = defaultName ?? string.Empty };
            var result = dialog.ShowDialog(Owner);
            if (result == true)
            {
                return dialog.FileName;
            }
            return null;
        }

        public string ShowFolderBrowserDialog(string currentPath)
        {
            try
            {
                // Creating a missing folder lets the dialog open at currentPath. Any failure here
                // is ignored and the dialog still opens.
                if (!string.IsNullOrEmpty(currentPath) && !Directory.Exists(currentPath))
                {
                    Directory.CreateDirectory(currentPath);
                }
            }
            catch (Exception)
            {

            }

            // The new-folder button is shown. SelectedPath is returned only when the user
            // confirms; otherwise the result is null.
            var dialog = new VistaFolderBrowserDialog { ShowNewFolderButton = true, RootFolder = Environment.SpecialFolder.Desktop, SelectedPath = currentPath };
            var result = dialog.ShowDialog(Owner);
            if (result == true)
            {
                return dialog.SelectedPath;
            }
            return null;
        }
    }
}
