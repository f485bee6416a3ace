/*
 * A yes/no window that records the choice in Result before closing, so the caller reads it after
 * the window closes. Result stays false if the window is closed any other way.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TOURISTServiceUI.Views;

public partial class ConfirmationDialog : Window
{
    public ConfirmationDialog()
    {
        InitializeComponent();
    }

    public bool Result { get; private set; }

    private void Yes_Click(object? sender, RoutedEventArgs e)
    {
        Result = true;
        Close();
    }

    private void No_Click(object? sender, RoutedEventArgs e)
    {
        Result = false;
        Close();
    }
}
