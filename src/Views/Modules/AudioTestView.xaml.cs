/*
 * Brackets a seek-slider drag with the audio view model: mouse press calls BeginSeek and release
 * calls CommitSeek. Preview events fire before the slider handles the mouse, and a DataContext of
 * another type does nothing.
 */
using System.Windows.Controls;
using System.Windows.Input;
using GallaVia.ViewModels.Modules;

namespace GallaVia.Views.Modules;

public partial class AudioTestView : UserControl
{
    public AudioTestView()
    {
        InitializeComponent();
    }

    private void SeekSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        (DataContext as AudioTestViewModel)?.BeginSeek();
    }

    private void SeekSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        (DataContext as AudioTestViewModel)?.CommitSeek();
    }
}
