using System.ComponentModel;

namespace Pelbera;

/// <summary>
/// One entry of the Tasks tab. Raises PropertyChanged on every change, because the store saves
/// tasks.json from that event and the list's checkbox binds to it.
/// </summary>
public sealed class TaskItem : INotifyPropertyChanged
{
    private string _title = "";
    private bool _isDone;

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

    public bool IsDone
    {
        get => _isDone;
        set
        {
            if (_isDone == value) return;
            _isDone = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDone)));
        }
    }
}
