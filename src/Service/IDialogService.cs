/*
 * Declares the dialogs, message boxes and file and folder pickers that view models ask for;
 * App.OnStartup registers one DialogService as a singleton behind it.
 */
using System;
using System.Windows;

namespace TopologyCheckerUI.Service
{
    interface IDialogService
    {
        bool? ShowDialog(object viewModel, Type dialogType);

        MessageBoxResult ShowMessageBox(string message, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);

        string ShowOpenFileDialog(string filter, string defaultExt);

        string[] ShowOpenFilesDialog(string filter, string defaultExt);

        string ShowSaveFileDialog(string filter, string defaultExt, string defaultName);

        string ShowFolderBrowserDialog(string currentPath);
    }
}
