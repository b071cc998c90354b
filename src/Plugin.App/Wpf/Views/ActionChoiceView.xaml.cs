/*
 * Code-behind that lets ReactiveUI pair ActionChoiceViewModel with this control by keeping the
 * view model in DataContext, which the XAML bindings read.
 */
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary> Представление для <see cref="ActionChoiceViewModel"/> </summary>
    public partial class ActionChoiceView : UserControl, IViewFor<ActionChoiceViewModel>
    {
        public ActionChoiceView()
        {
            InitializeComponent();
        }

        public ActionChoiceViewModel ViewModel
        {
            get => DataContext as ActionChoiceViewModel;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Objects of another type are stored as null, which sets DataContext to null.
            set => ViewModel = value as ActionChoiceViewModel;
        }
    }
}
