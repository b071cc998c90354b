/*
 * Hosts SailPlayConfigViewModel for ReactiveUI; the view model is held in DataContext, so the XAML
 * bindings reach its properties and commands.
 */
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary> Представление для <see cref="SailPlayConfigViewModel"/> </summary>
    public partial class SailPlayConfigView : UserControl, IViewFor<SailPlayConfigViewModel>
    {
        public SailPlayConfigView()
        {
            InitializeComponent();
        }

        public SailPlayConfigViewModel ViewModel
        {
            get => DataContext as SailPlayConfigViewModel;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Non-matching objects set through the untyped interface leave DataContext null.
            set => ViewModel = value as SailPlayConfigViewModel;
        }
    }
}
