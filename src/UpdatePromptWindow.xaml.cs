/*
 * Shows a prompt whose title, message and button captions come from the constructor and are bound
 * from the window itself; the caller reads IsPrimaryAction or the dialog result after it closes.
 */
using System.Windows;

namespace VellaVan.App;

public partial class UpdatePromptWindow : Window
{
    public UpdatePromptWindow(string dialogTitle, string dialogMessage, string primaryButtonText, string? secondaryButtonText)
    {
        InitializeComponent();
        DialogTitle = dialogTitle;
        DialogMessage = dialogMessage;
        PrimaryButtonText = primaryButtonText;
        SecondaryButtonText = secondaryButtonText ?? string.Empty;
        // The second button shows only for a non-blank caption; a null caption becomes an empty
        // string for binding.
        IsSecondaryButtonVisible = !string.IsNullOrWhiteSpace(secondaryButtonText);
        DataContext = this;
    }

    public string DialogTitle { get; }
    public string DialogMessage { get; }
    public string PrimaryButtonText { get; }
    public string SecondaryButtonText { get; }
    public bool IsSecondaryButtonVisible { get; }
    /// <summary>
    /// True only after the primary button was clicked; closing any other way leaves it false.
    /// </summary>
    public bool IsPrimaryAction { get; private set; }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        IsPrimaryAction = true;
        DialogResult = true;
        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        IsPrimaryAction = false;
        DialogResult = false;
        Close();
    }
}
