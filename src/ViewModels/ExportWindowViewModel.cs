/*
 * Collects the export window's choices before an export starts: destination folder, output format,
 * naming convention, single or separate output, and an optional date range. Toolkit attributes
 * turn the private fields into notifying properties and the marked methods into commands bound by
 * the view. The node tree from the caller is kept as given and can be tested with a recursive
 * check.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanvaTor.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
namespace LanvaTor.ViewModels;

internal partial class ExportWindowViewModel : ViewModelBase
{
    public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();
    public ObservableCollection<string> PstFiles { get; set; } = new ObservableCollection<string>();

    public string LoadType { get; set; }

    [ObservableProperty]
    private bool isChecked;

    [ObservableProperty]
    private bool isDateFilterChecked;

    [ObservableProperty]
    private bool isSinglePSTChecked;

    [ObservableProperty]
    private bool isSeparatePSTChecked;

    [ObservableProperty]
    public string? destinationPath;

    [ObservableProperty]
    public string? exportFormat;

    [ObservableProperty]
    public string? selectedConvention;

    public List<string> Subjects { get; set; }

    [ObservableProperty]
    private DateTimeOffset? startDate;

    [ObservableProperty]
    private DateTimeOffset? endDate;

    public ExportWindowViewModel(ObservableCollection<TreeNode> nodes, string loadType)
    {
        Nodes = nodes;
        LoadType = loadType;
        // These are the naming conventions offered to the user, and the first entry, "Subject",
        // becomes the default selection.
        Subjects = new List<string> { "Subject", "Subject+Date(YYYY-MM-DD)", "Subject+Date(DD-MM-YYYY)", "Date(YYYY-MM-DD)+Subject", "From+Subject+Date(DD-MM-YYYY)", "From+Subject+Date(YYYY-MM-DD)", "Date(DD-MM-YYYY)+From+Subject", "Date(YYYY-MM-DD)+From+Subject", "Unique Id" };
        SelectedConvention = Subjects.FirstOrDefault();
        LoadType = loadType;
    }

    [RelayCommand]
    public async void DestinationPathFolder()
    {
        var folderDialog = new OpenFolderDialog();
        // The dialog is owned by the program's main window, as the source folder picker is.
        var selectedPath = await folderDialog.ShowAsync(App.TopLevel as Window);
        // If the dialog returns null or an empty string, as it does on cancel, the earlier
        // destination stays.
        if (!string.IsNullOrEmpty(selectedPath))
        {
            DestinationPath = selectedPath;
        }
    }

    [RelayCommand]
    public void ExportOptionChanged(string exportOption)
    {
        // The command parameter from the view replaces the whole format value.
        ExportFormat = exportOption;
    }
    /// <summary>
    /// Walks the tree depth first, and a node counts if it or any descendant is checked. An empty
    /// collection gives false. An unchecked root with one checked grandchild gives true, and Any
    /// stops at the first match.
    /// </summary>
    public bool IsAnyNodeChecked(ObservableCollection<TreeNode> nodes)
    {
        return nodes.Any(node => node.IsChecked || IsAnyNodeChecked(node.Nodes));
    }
}
