using System.ComponentModel;

namespace Pelbera;

/// <summary>
/// A saved piece of text. Title raises PropertyChanged so the list shows a rename made by Save.
/// </summary>
public sealed class TextSnippet : INotifyPropertyChanged
{
    private string _title = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value) return;
            _title = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
        }
    }

    public string Content { get; set; } = "";
}
