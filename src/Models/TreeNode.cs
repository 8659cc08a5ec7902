/*
 * A bindable tree node that carries display text, an optional file, a count badge and an icon
 * geometry looked up by name in application resources. Checking or unchecking a node pushes the
 * same state down to its children.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using LanvaTor.ViewModels;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace LanvaTor.Models
{
    public partial class TreeNode : ViewModelBase
    {

        /// <summary>
        /// Stays null when the named resource is not found. The cast throws if the resource exists
        /// but is not a StreamGeometry.
        /// </summary>
        public StreamGeometry Icon { get; set; }

        public string File { get; set; }

        public ObservableCollection<TreeNode> Nodes { get; set; } = [];

        public string Key { get; set; }
        public string Name { get; set; } = "";

        public string Text { get; set; } = "";

        public string Tag { get; set; } = "";

        [ObservableProperty]
        public bool isChecked;

        [ObservableProperty]
        public int count;

        [ObservableProperty]
        public bool isCountVisible;

        partial void OnIsCheckedChanged(bool value)
        {
            // Setting a child's IsChecked runs that child's own handler, so the change cascades
            // down the tree. A child that already holds the value raises no change, so the cascade
            // stops at that child.
            foreach (var node in Nodes)
            {
                node.IsChecked = value;
            }
        }

        public bool HasChildren { get; set; }
        public bool IsIconVisible { get; set; }

        public TreeNode(string name, string tag, string iconName = "FolderRegular", bool isIconVisible = true, bool isCountVisible = true, string key = "", bool hasChildren = false)
        {
            // Text and Name start out equal. With this overload, File stays null and Count stays
            // 0.
            Text = name;
            Name = name;
            Tag = tag;
            Key = key;
            IsIconVisible = isIconVisible;
            IsCountVisible = isCountVisible;
            HasChildren = hasChildren;

            if (Application.Current.TryFindResource(iconName, out var resource))
            {
                Icon = (StreamGeometry)resource;
            }
        }

        public TreeNode(string name, string tag, string file, string iconName = "FolderRegular", bool isIconVisible = true, bool isCountVisible = true,int count = 0, string key = "", bool hasChildren = false)
        {
            Text = name;
            Name = name;
            Tag = tag;
            File = file;
            Key = key;
            Count = count;
            IsIconVisible = isIconVisible;
            IsCountVisible = isCountVisible;
            HasChildren = hasChildren;

            if (Application.Current.TryFindResource(iconName, out var resource))
            {
                Icon = (StreamGeometry)resource;
            }
        }


    }
}
