/*
 * Holds the settings and live progress state for one export run. One constructor takes a tree of
 * folder nodes with date-filter and separate-output choices, and the other takes a list of mail
 * messages that has already been gathered. Both use "pst" when no format is given. The toolkit
 * generates notifying properties from the marked fields (progress value and maximum, running and
 * cancelled flags, current folder, completion text) for bound views.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Storage.Pst;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanvaTor.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using Aspose.Email;
namespace LanvaTor.ViewModels;

public partial class ExportProgressViewModel : ViewModelBase
{
    /// <summary>
    /// Stays null when the message-list constructor is used.
    /// </summary>
    public ObservableCollection<TreeNode> Nodes;
    public string LoadType { get; set; }
    public string ExportFormat { get; set; }
    public string NamingConvention { get; set; }

    public bool IsSeparatePSTChecked { get; set; }
    public string DestinationPath { get; set; }
    public bool IsDateFilterChecked { get; set; }
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? EndDate { get; set; }
    public bool IsPrimaryChecked { get; set; }
    public string ArchiveName { get; set; }

    [ObservableProperty]
    public string currentFolderName;
    [ObservableProperty]
    private string exportCompleted;
    [ObservableProperty]
    private long progressValue;
    [ObservableProperty]
    private long progressMaximum;
    [ObservableProperty]
    private bool isRunning;
    [ObservableProperty]
    private bool isCancelled;

    public IEWSClient Client { get; set; }
    public string Username { get; set; }
    public string Server { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// Starts as an empty list, so the folder-tree constructor leaves it empty rather than null;
    /// the message-list constructor replaces it with the caller's list.
    /// </summary>
    public List<MailMessage> Messages = new List<MailMessage>();
    public ExportProgressViewModel(ObservableCollection<TreeNode> nodes, string loadType, bool isSeparatePSTChecked, string exportOptions, string destinationPath, bool isDateFilterChecked, DateTimeOffset? startDate, DateTimeOffset? endDate, string namingConvention)
    {
        Nodes = nodes;
        LoadType = loadType;
        IsSeparatePSTChecked = isSeparatePSTChecked;
        // A null or empty option, such as "", becomes "pst"; any other text is kept exactly as
        // given.
        ExportFormat = !string.IsNullOrEmpty(exportOptions) ? exportOptions : "pst";
        DestinationPath = destinationPath;
        IsDateFilterChecked = isDateFilterChecked;
        StartDate = startDate;
        EndDate = endDate;
        NamingConvention = namingConvention;
    }
    /// <summary>
    /// Leaves the folder-tree, load type and date-filter settings at their defaults, so the date
    /// flag is false and both dates are null.
    /// </summary>
    public ExportProgressViewModel(List<MailMessage> messages, string exportFormat, string destinationPath, string namingConvention)
    {
        Messages = messages;
        ExportFormat = !string.IsNullOrEmpty(exportFormat) ? exportFormat : "pst";
        DestinationPath = destinationPath;
        NamingConvention = namingConvention;
    }
}
