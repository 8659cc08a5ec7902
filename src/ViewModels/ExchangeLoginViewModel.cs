/*
 * A parameterless view model for a login view that adds no state or commands beyond ViewModelBase.
 */
namespace LanvaTor.ViewModels
{
    internal class ExchangeLoginViewModel : ViewModelBase
    {
        public ExchangeLoginViewModel()
        {
        }
    }
}
