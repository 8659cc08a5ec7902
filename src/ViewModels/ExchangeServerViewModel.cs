/*
 * Carries export settings into a mailbox-server step. The full constructor copies in the tree
 * nodes, load type, export format and date-filter bounds, while the mailbox names and
 * create-mailbox flags are bindable properties. The parameterless constructor leaves every value
 * at its default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanvaTor.Models;
using System;
using System.Collections.ObjectModel;

namespace LanvaTor.ViewModels
{
    public partial class ExchangeServerViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string primaryMailbox;

        [ObservableProperty]
        private string archiveMailbox;

        [ObservableProperty]
        private bool isCreatePrimaryChecked;

        [ObservableProperty]
        private bool isCreateArchiveChecked;

        public ObservableCollection<TreeNode> Nodes;
        public string LoadType { get; set; }
        public string ExportFormat { get; set; }
        public bool IsDateFilterChecked { get; set; }
        /// <summary>
        /// Both bounds are nullable, so either may be absent; IsDateFilterChecked is stored
        /// separately from them.
        /// </summary>
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }


        public ExchangeServerViewModel()
        {
        }

        /// <summary>
        /// The exportOptions argument becomes ExportFormat. Only the collection reference is
        /// stored, so later changes to the caller's tree are visible through Nodes.
        /// </summary>
        public ExchangeServerViewModel(ObservableCollection<TreeNode> nodes, string loadType, string exportOptions,
            bool isDateFilterChecked, DateTimeOffset? startDate, DateTimeOffset? endDate)
        {
            Nodes = nodes;
            LoadType = loadType;
            ExportFormat = exportOptions;
            IsDateFilterChecked = isDateFilterChecked;
            StartDate = startDate;
            EndDate = endDate;
        }



    }
}
