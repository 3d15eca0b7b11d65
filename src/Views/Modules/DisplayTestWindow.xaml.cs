/*
 * Fullscreen test surface that advances the display test view model one step on a click, but only
 * while its Next command can execute.
 */
using System.Windows;
using System.Windows.Input;
using GallaVia.ViewModels.Modules;

namespace GallaVia.Views.Modules;

public partial class DisplayTestWindow : Window
{
    public DisplayTestWindow()
    {
        InitializeComponent();
    }

    private void OnScreenTapped(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is DisplayTestViewModel vm && vm.NextCommand.CanExecute(null))
        {
            vm.NextCommand.Execute(null);
        }
    }
}
