/*
 * A modal single-line text prompt. Prompt builds the dialog under an owner window, shows it, and
 * returns the trimmed text, or null when the dialog is cancelled or the text is blank. The OK
 * button and the Enter key both confirm.
 */
using System.Windows;
using System.Windows.Input;

namespace CalendarApp.Views;

public partial class InputDialog : Window
{
    public InputDialog(string title, string prompt, string initial = "")
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        Input.Text = initial;
        // Waits for Loaded so the box can take focus, and selecting all lets typing replace the
        // initial text.
        Loaded += (_, _) =>
        {
            Input.Focus();
            Input.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) DialogResult = true;
    }

    public static string? Prompt(Window owner, string title, string promptText, string initial = "")
    {
        var dialog = new InputDialog(title, promptText, initial) { Owner = owner };
        if (dialog.ShowDialog() != true) return null;
        var text = dialog.Input.Text.Trim();
        // Whitespace-only input gives null, the same as cancelling.
        return text.Length == 0 ? null : text;
    }
}
