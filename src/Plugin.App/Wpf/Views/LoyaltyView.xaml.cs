/*
 * View for LoyaltyViewModel; the view model is kept in DataContext, so the XAML bindings and
 * ReactiveUI share one instance.
 */
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary> Представление для <see cref="LoyaltyViewModel"/> </summary>
    public partial class LoyaltyView : UserControl, IViewFor<LoyaltyViewModel>
    {
        public LoyaltyView()
        {
            InitializeComponent();
        }

        public LoyaltyViewModel ViewModel
        {
            get => DataContext as LoyaltyViewModel;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A value of any other type sets DataContext to null.
            set => ViewModel = value as LoyaltyViewModel;
        }
    }
}
