/*
 * Lets ReactiveUI's view lookup tie AnonymousPromocodeViewModel to this control; the view model
 * lives in DataContext, which is what the XAML bindings read.
 */
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary> Представление для <see cref="AnonymousPromocodeViewModel"/> </summary>
    public partial class AnonymousPromocodeView : UserControl, IViewFor<AnonymousPromocodeViewModel>
    {
        public AnonymousPromocodeView()
        {
            InitializeComponent();
        }

        public AnonymousPromocodeViewModel ViewModel
        {
            // Returns null while DataContext holds anything other than this view model type.
            get => DataContext as AnonymousPromocodeViewModel;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as AnonymousPromocodeViewModel;
        }
    }
}
