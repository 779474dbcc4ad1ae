using System.Windows;

namespace Pelbera;

/// <summary>A small modal window that asks for one line of text.</summary>
public partial class PromptDialog : Window
{
    private PromptDialog(string title, string label, string text)
    {
        InitializeComponent();
        ThemeManager.Attach(this);
        Title = title;
        PromptLabel.Text = label;
        PromptBox.Text = text;
        PromptBox.SelectAll();
    }

    /// <summary>
    /// Returns the trimmed text on OK, or null on Cancel. Blank text is null too, since the store
    /// never keeps a task whose trimmed title is empty.
    /// </summary>
    public static string? Ask(Window owner, string title, string label, string text)
    {
        var dialog = new PromptDialog(title, label, text) { Owner = owner };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        var answer = dialog.PromptBox.Text.Trim();
        return answer.Length == 0 ? null : answer;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
