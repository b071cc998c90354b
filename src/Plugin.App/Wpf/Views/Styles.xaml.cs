using System.Windows;

namespace Plugin.App.Wpf.Views
{
    /// <summary> Общие стили экранов окна плагина: окно кладет их в свои ресурсы </summary>
    public partial class Styles : ResourceDictionary
    {
        public Styles()
        {
            // Loads the dictionary's XAML; without it the dictionary holds no styles.
            InitializeComponent();
        }
    }
}
