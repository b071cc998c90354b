/*
 * Code-behind that registers this control as the view for GuestCheckinViewModel, keeping the view
 * model in DataContext for the XAML bindings.
 */
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary> Представление для <see cref="GuestCheckinViewModel"/> </summary>
    public partial class GuestCheckinView : UserControl, IViewFor<GuestCheckinViewModel>
    {
        public GuestCheckinView()
        {
            InitializeComponent();
        }

        public GuestCheckinViewModel ViewModel
        {
            get => DataContext as GuestCheckinViewModel;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Setting an object of another type through the untyped interface sets DataContext to
            // null.
            set => ViewModel = value as GuestCheckinViewModel;
        }
    }
}
