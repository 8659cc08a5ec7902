/*
 * Common base that gives view models ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanvaTor.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
    }
}
