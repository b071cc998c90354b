/*
 * Binds GuestRegistrationViewModel to this control for ReactiveUI routing by storing it in
 * DataContext, the source of the XAML bindings.
 */
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary> Представление для <see cref="GuestRegistrationViewModel"/> </summary>
    public partial class GuestRegistrationView : UserControl, IViewFor<GuestRegistrationViewModel>
    {
        public GuestRegistrationView()
        {
            InitializeComponent();
        }

        public GuestRegistrationViewModel ViewModel
        {
            // The as cast yields null when DataContext is not a GuestRegistrationViewModel.
            get => DataContext as GuestRegistrationViewModel;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as GuestRegistrationViewModel;
        }
    }
}
