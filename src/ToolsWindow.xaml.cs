/*
 * Binds the window's lists straight to the store's observable collections, so additions and
 * removals in the store show up without copying. Task edits are saved by the store itself, which
 * then raises TasksChanged to refresh the count line. Snippets, clipboard clearing and Quick Notes
 * are saved only by button handlers here, and a failed save shows a status line plus a message
 * box. Two guard flags stop change handlers from reacting while code sets the checkbox or notes
 * text. Store events are subscribed in the constructor and unsubscribed in OnClosed.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Pelbera;

/// <summary>
/// The Pelbera Tools window: tabs covering Tasks, Text Snippets, Clipboard History,
/// and Quick Notes.
/// </summary>
public partial class ToolsWindow : Window
{
    private readonly ToolsStore _store;
    /// <summary>
    /// Set by user typing and cleared only by a successful Save; OnClosing uses it to decide
    /// whether notes must be written.
    /// </summary>
    private bool _notesDirty;
    private bool _loadingNotes;
    /// <summary>
    /// True only while code sets CaptureCheckBox, so CaptureCheckBox_Changed doesn't push that
    /// value back into the store.
    /// </summary>
    private bool _syncingCapture;

    public ToolsWindow(ToolsStore store)
    {
        _store = store;
        InitializeComponent();
        ThemeManager.Attach(this);

        TaskList.ItemsSource = _store.Tasks;
        _store.TasksChanged += OnTasksChanged;
        UpdateTaskCount();

        SnippetList.ItemsSource = _store.Snippets;
        ClipboardList.ItemsSource = _store.ClipboardHistory;

        // Setting IsChecked raises the checkbox's changed handler; the flag makes it return early
        // instead of setting the store and the status.
        _syncingCapture = true;
        CaptureCheckBox.IsChecked = _store.CaptureEnabled;
        _syncingCapture = false;
        _store.CaptureEnabledChanged += OnStoreCaptureChanged;

        // Assigning Text raises TextChanged; without this flag the loaded notes would count as an
        // edit and be rewritten on close.
        _loadingNotes = true;
        NotesBox.Text = _store.LoadNotes();
        _loadingNotes = false;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Unsaved Quick Notes are written on close, so closing doesn't
        // silently lose the user's notes with no way to recover them.
        if (_notesDirty && !_store.SaveNotes(NotesBox.Text))
        {
            // Reached only when there were edits and SaveNotes already failed; any answer but Yes
            // cancels the close and skips base.OnClosing, so the unsaved text stays in the box.
            var result = MessageBox.Show(this,
                "Quick Notes could not be saved.\n\nClose anyway and lose the unsaved changes?\n\nDetails: " + AppPaths.LogFile,
                "Pelbera Tools", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The store keeps these handlers until they are removed, so a closed window would
        // otherwise keep updating its controls.
        _store.CaptureEnabledChanged -= OnStoreCaptureChanged;
        _store.TasksChanged -= OnTasksChanged;
        base.OnClosed(e);
    }

    /// <summary>
    /// Prefixes the hour and minute, e.g. "14:05  ·  Notes saved".
    /// </summary>
    private void SetStatus(string text) => StatusText.Text = $"{DateTime.Now:HH:mm}  ·  {text}";

    private void ReportSaveFailure(string what)
    {
        SetStatus("Could not save " + what + ". See log.");
        MessageBox.Show(this,
            what + " could not be saved.\n\nDetails: " + AppPaths.LogFile,
            "Pelbera Tools", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Switches to a 0-based tab index.</summary>
    public void SelectTab(int index)
    {
        // Out-of-range indexes are ignored, e.g. 4 with four tabs leaves the selection unchanged.
        if (index >= 0 && index < ToolsTabs.Items.Count)
        {
            ToolsTabs.SelectedIndex = index;
        }
    }

    private void OnTasksChanged(object? sender, EventArgs e) => UpdateTaskCount();

    private void UpdateTaskCount()
    {
        var open = _store.OpenTaskCount;
        // Done is derived from the total, e.g. 5 tasks with 2 open shows "2 open  ·  3 done".
        var done = _store.Tasks.Count - open;
        TaskCountText.Text = _store.Tasks.Count == 0
            ? "No tasks yet"
            : $"{open} open  ·  {done} done";
    }

    private void NewTaskBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            AddTaskFromBox();
            // Marks Enter as handled so it isn't processed further after the task is added.
            e.Handled = true;
        }
    }

    private void AddTask_Click(object sender, RoutedEventArgs e) => AddTaskFromBox();

    private void AddTaskFromBox()
    {
        // Whitespace-only input adds nothing and just refocuses the box.
        var title = NewTaskBox.Text.Trim();
        if (title.Length == 0)
        {
            NewTaskBox.Focus();
            return;
        }

        var task = _store.AddTask(title);
        NewTaskBox.Clear();
        NewTaskBox.Focus();
        TaskList.ScrollIntoView(task);
        SetStatus($"Added \"{task.Title}\"");
    }

    private void TaskList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => RenameSelectedTask();

    private void RenameTask_Click(object sender, RoutedEventArgs e) => RenameSelectedTask();

    private void RenameSelectedTask()
    {
        if (TaskList.SelectedItem is not TaskItem task)
        {
            SetStatus("Select a task to rename.");
            return;
        }

        // A null result is treated as cancel. No save is called here; it only happens if TaskItem
        // raises PropertyChanged for Title, which the store handles by saving tasks.json.
        var title = PromptDialog.Ask(this, "Rename task", "Task", task.Title);
        if (title != null)
        {
            task.Title = title;
        }
    }

    private void DeleteTask_Click(object sender, RoutedEventArgs e)
    {
        if (TaskList.SelectedItem is not TaskItem task)
        {
            SetStatus("Select a task to delete.");
            return;
        }

        _store.RemoveTask(task);
        SetStatus($"Deleted \"{task.Title}\"");
    }

    private void ClearCompletedTasks_Click(object sender, RoutedEventArgs e)
    {
        var cleared = _store.RemoveCompletedTasks();
        SetStatus(cleared == 0 ? "No completed tasks to clear." : $"Cleared {cleared} completed task(s)");
    }

    private void SnippetList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (SnippetList.SelectedItem is TextSnippet snippet)
        {
            SnippetTitleBox.Text = snippet.Title;
            SnippetContentBox.Text = snippet.Content;
        }
    }

    private void SnippetList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SnippetList.SelectedItem is TextSnippet snippet && _store.CopyToClipboard(snippet.Content))
        {
            SetStatus($"Copied \"{snippet.Title}\"");
        }
    }

    private void NewSnippet_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, the next Save creates a new snippet; SnippetList_SelectionChanged
        // ignores the null selection, so the boxes are cleared here.
        SnippetList.SelectedItem = null;
        SnippetTitleBox.Clear();
        SnippetContentBox.Clear();
        SnippetTitleBox.Focus();
    }

    private void DeleteSnippet_Click(object sender, RoutedEventArgs e)
    {
        if (SnippetList.SelectedItem is not TextSnippet snippet)
        {
            SetStatus("Select a snippet to delete.");
            return;
        }

        // Removed from the collection before saving, so if the save fails the list and
        // snippets.json differ until the next successful save.
        _store.Snippets.Remove(snippet);
        SnippetTitleBox.Clear();
        SnippetContentBox.Clear();

        if (_store.SaveSnippets())
        {
            SetStatus($"Deleted \"{snippet.Title}\"");
        }
        else
        {
            ReportSaveFailure("Snippets");
        }
    }

    private void SaveSnippet_Click(object sender, RoutedEventArgs e)
    {
        var title = SnippetTitleBox.Text.Trim();
        var content = SnippetContentBox.Text;
        if (title.Length == 0 || content.Length == 0)
        {
            SetStatus("A snippet needs a title and content.");
            return;
        }

        // With no selection a new snippet is added before its fields are set; otherwise the
        // selected snippet is edited in place. The title is trimmed, but the content is kept
        // exactly as typed.
        if (SnippetList.SelectedItem is not TextSnippet snippet)
        {
            snippet = new TextSnippet();
            _store.Snippets.Add(snippet);
        }

        snippet.Title = title;
        snippet.Content = content;
        // Reselecting keeps later saves updating this snippet instead of adding a duplicate.
        SnippetList.SelectedItem = snippet;

        if (_store.SaveSnippets())
        {
            SetStatus($"Saved \"{title}\"");
        }
        else
        {
            ReportSaveFailure("Snippets");
        }
    }

    private void CopySnippet_Click(object sender, RoutedEventArgs e)
    {
        if (_store.CopyToClipboard(SnippetContentBox.Text))
        {
            SetStatus("Snippet copied to clipboard");
        }
        else
        {
            SetStatus("Nothing to copy.");
        }
    }

    private void CaptureCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncingCapture)
        {
            return;
        }

        // IsChecked is nullable, so only an explicit true turns capture on.
        _store.CaptureEnabled = CaptureCheckBox.IsChecked == true;
        SetStatus(_store.CaptureEnabled ? "Clipboard history is on" : "Clipboard history is off");
    }

    private void OnStoreCaptureChanged(object? sender, EventArgs e)
    {
        // Mirrors a store-side change into the checkbox while the guard suppresses
        // CaptureCheckBox_Changed.
        _syncingCapture = true;
        CaptureCheckBox.IsChecked = _store.CaptureEnabled;
        _syncingCapture = false;
    }

    private void ClipboardList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => CopySelectedClipboardEntry();

    private void CopyClipboardEntry_Click(object sender, RoutedEventArgs e) => CopySelectedClipboardEntry();

    private void CopySelectedClipboardEntry()
    {
        // An empty selection and a failed copy (empty text or a busy clipboard) both show the same
        // status.
        if (ClipboardList.SelectedItem is ClipboardEntry entry && _store.CopyToClipboard(entry.Text))
        {
            SetStatus("Entry copied to clipboard");
        }
        else
        {
            SetStatus("Select an entry to copy.");
        }
    }

    private void ClearClipboardHistory_Click(object sender, RoutedEventArgs e)
    {
        // An empty history skips both the prompt and the save.
        if (_store.ClipboardHistory.Count == 0)
        {
            return;
        }

        var result = MessageBox.Show(this,
            "Delete all clipboard history entries?",
            "Pelbera Tools", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        _store.ClipboardHistory.Clear();

        if (_store.SaveClipboardHistory())
        {
            SetStatus("Clipboard history cleared");
        }
        else
        {
            ReportSaveFailure("Clipboard history");
        }
    }

    private void NotesBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_loadingNotes)
        {
            _notesDirty = true;
        }
    }

    private void SaveNotes_Click(object sender, RoutedEventArgs e)
    {
        if (_store.SaveNotes(NotesBox.Text))
        {
            // Dirty is cleared only on success, so after a failed save OnClosing still tries
            // again.
            _notesDirty = false;
            SetStatus("Notes saved");
        }
        else
        {
            ReportSaveFailure("Quick Notes");
        }
    }

    private void CopyNotes_Click(object sender, RoutedEventArgs e)
    {
        // CopyToClipboard returns false for empty text and for a busy clipboard, and both show
        // "Nothing to copy."
        if (_store.CopyToClipboard(NotesBox.Text))
        {
            SetStatus("Notes copied to clipboard");
        }
        else
        {
            SetStatus("Nothing to copy.");
        }
    }
}
