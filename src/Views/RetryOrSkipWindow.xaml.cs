/*
 * Dialog that shows a failed step's label and details. Retry sets the dialog result to true and
 * Skip sets it to false, which ends a modal ShowDialog call.
 */
using System.Windows;

namespace GallaVia.Views;

public partial class RetryOrSkipWindow : Window
{
    public RetryOrSkipWindow(string stepLabel, string details)
    {
        InitializeComponent();
        StepText.Text = stepLabel;
        DetailsText.Text = details;

        // Focus waits until Loaded so the button is part of a shown window when it takes focus.
        Loaded += (_, _) => RetryButton.Focus();
    }

    private void RetryButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void SkipButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
