/*
 * ReactiveUI view for NewCardViewModel; reading or writing ViewModel goes straight to DataContext,
 * which the XAML binds against.
 */
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary> Представление для <see cref="NewCardViewModel"/> </summary>
    public partial class NewCardView : UserControl, IViewFor<NewCardViewModel>
    {
        public NewCardView()
        {
            InitializeComponent();
        }

        public NewCardViewModel ViewModel
        {
            // Yields null if DataContext holds some other object.
            get => DataContext as NewCardViewModel;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as NewCardViewModel;
        }
    }
}
