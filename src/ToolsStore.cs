using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;
using WinFormsClipboard = System.Windows.Forms.Clipboard;

namespace Pelbera;

/// <summary>
/// Owns the Pelbera Tools window data: Tasks, Text Snippets,
/// Clipboard History, and Quick Notes.
///
/// Tasks, Snippets and Clipboard History are persisted as tasks.json,
/// snippets.json and clipboard-history.json, so they survive restarts.
///
/// Quick Notes are saved to notes.txt when the user saves them.
/// </summary>
public sealed class ToolsStore
{
    /// <summary>
    /// History holds at most this many entries: capture trims the oldest beyond it and Load keeps
    /// only the first this many from the file.
    /// </summary>
    public const int MaxClipboardEntries = 30;
    /// <summary>
    /// Clipboard text longer than this many characters is never recorded in history, so one huge
    /// copy cannot bloat clipboard-history.json.
    /// </summary>
    private const int MaxClipboardTextLength = 20000;

    private bool _captureEnabled;

    public event EventHandler? TasksChanged;
    public event EventHandler? CaptureEnabledChanged;

    /// <summary>
    /// Clipboard history polling. Only runs while capture is enabled —
    /// turning it off stops the timer entirely rather than polling in the background.
    /// </summary>
    private readonly DispatcherTimer _clipboardTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Last text seen or set by this store; a tick that reads the same text again records nothing,
    /// so an unchanged clipboard adds no duplicates.
    /// </summary>
    private string _lastClipboardText = "";

    public ObservableCollection<TextSnippet> Snippets { get; } = new();

    public ObservableCollection<ClipboardEntry> ClipboardHistory { get; } = new();

    /// <summary>
    /// The small task list shown in the Tasks tab.
    /// Persisted to <see cref="AppPaths.TasksFile"/> as tasks.json.
    /// </summary>
    public ObservableCollection<TaskItem> Tasks { get; } = new();

    public ToolsStore()
    {
        // Each tick polls once; the handler also rechecks the capture flag, so a tick already
        // queued after the timer stops does nothing.
        _clipboardTimer.Tick += (_, _) => CaptureClipboard();
    }

    /// <summary>Whether clipboard changes should currently be captured.</summary>
    public bool CaptureEnabled
    {
        get => _captureEnabled;
        set
        {
            // Repeated sets of the same value neither restart the timer nor raise
            // CaptureEnabledChanged, which keeps the window's checkbox sync from looping.
            if (_captureEnabled == value)
            {
                return;
            }

            _captureEnabled = value;
            if (value)
            {
                // Baseline whatever is already on the clipboard, so enabling
                // capture doesn't immediately record stale content.
                _lastClipboardText = TryGetClipboardText() ?? "";
                _clipboardTimer.Start();
            }
            else
            {
                _clipboardTimer.Stop();
            }

            CaptureEnabledChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Each file loads in its own try, so a broken file leaves only that list empty and the other
    /// lists still load. Calling this twice appends duplicates, because nothing is cleared first.
    /// </summary>
    public void Load()
    {
        try
        {
            if (File.Exists(AppPaths.SnippetsFile))
            {
                var loaded = JsonSerializer.Deserialize<List<TextSnippet>>(File.ReadAllText(AppPaths.SnippetsFile));
                if (loaded != null)
                {
                    foreach (var snippet in loaded)
                    {
                        Snippets.Add(snippet);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Loading snippets.json", ex);
        }

        try
        {
            if (File.Exists(AppPaths.ClipboardHistoryFile))
            {
                var loaded = JsonSerializer.Deserialize<List<ClipboardEntry>>(File.ReadAllText(AppPaths.ClipboardHistoryFile));
                if (loaded != null)
                {
                    // The newest entry sits at index 0, so Take keeps the newest entries when a
                    // file holds more than the limit.
                    foreach (var entry in loaded.Take(MaxClipboardEntries))
                    {
                        ClipboardHistory.Add(entry);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Loading clipboard-history.json", ex);
        }

        try
        {
            if (File.Exists(AppPaths.TasksFile))
            {
                var loaded = JsonSerializer.Deserialize<List<TaskItem>>(File.ReadAllText(AppPaths.TasksFile));
                if (loaded != null)
                {
                    // Tasks with blank titles are dropped on load, matching the rule that the
                    // window never adds a task whose trimmed title is empty.
                    foreach (var task in loaded.Where(t => !string.IsNullOrWhiteSpace(t.Title)))
                    {
                        AttachTask(task);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Loading tasks.json", ex);
            // Only tasks.json is backed up when it fails to load; otherwise the next SaveTasks
            // would overwrite it with the empty list.
            AppPaths.BackupCorruptFile(AppPaths.TasksFile);
        }
    }

    /// <summary>Count of tasks that still need doing, for display.</summary>
    public int OpenTaskCount => Tasks.Count(task => !task.IsDone);

    public TaskItem AddTask(string title)
    {
        var task = new TaskItem { Title = title.Trim() };
        AttachTask(task);
        SaveTasks();
        return task;
    }

    public void RemoveTask(TaskItem item)
    {
        // The handler is detached before removal so that later edits to a removed item no longer
        // trigger saves.
        item.PropertyChanged -= OnTaskPropertyChanged;
        Tasks.Remove(item);
        SaveTasks();
    }

    public int RemoveCompletedTasks()
    {
        var completed = Tasks.Where(task => task.IsDone).ToList();
        foreach (var task in completed)
        {
            task.PropertyChanged -= OnTaskPropertyChanged;
            Tasks.Remove(task);
        }

        // The file is rewritten and TasksChanged raised only when something was actually removed.
        if (completed.Count > 0)
        {
            SaveTasks();
        }

        return completed.Count;
    }

    public bool SaveTasks()
    {
        var saved = WriteJson(AppPaths.TasksFile, Tasks.ToList(), "tasks.json");
        // TasksChanged fires even when the write failed, so the open/done counts still refresh;
        // failure shows only in the return value and the log.
        TasksChanged?.Invoke(this, EventArgs.Empty);
        return saved;
    }

    private void AttachTask(TaskItem item)
    {
        // Every property change on a task, such as a checkbox toggle or a rename, saves the whole
        // list at once.
        item.PropertyChanged += OnTaskPropertyChanged;
        Tasks.Add(item);
    }

    private void OnTaskPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        SaveTasks();
    }

    public bool SaveSnippets() => WriteJson(AppPaths.SnippetsFile, Snippets.ToList(), "snippets.json");

    public bool SaveClipboardHistory() => WriteJson(AppPaths.ClipboardHistoryFile, ClipboardHistory.ToList(), "clipboard-history.json");

    public string LoadNotes()
    {
        try
        {
            return File.Exists(AppPaths.NotesFile) ? File.ReadAllText(AppPaths.NotesFile) : "";
        }
        catch (Exception ex)
        {
            Log.Error("Loading notes.txt", ex);
            return "";
        }
    }

    public bool SaveNotes(string text)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataFolder);
            File.WriteAllText(AppPaths.NotesFile, text);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Saving notes.txt", ex);
            return false;
        }
    }

    /// <summary>
    /// Copies text to the Windows clipboard. Returns false if the clipboard was
    /// busy, in which case the caller should report failure rather than assume it
    /// worked.
    /// </summary>
    public bool CopyToClipboard(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        try
        {
            WinFormsClipboard.SetText(text);
            // Recording the copied text here stops the next poll from logging the app's own copy
            // as a new history entry.
            _lastClipboardText = text;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Copying to clipboard", ex);
            return false;
        }
    }

    public void Stop() => _clipboardTimer.Stop();

    private void CaptureClipboard()
    {
        if (!_captureEnabled)
        {
            return;
        }

        var current = TryGetClipboardText();
        // The text becomes the new baseline only once accepted, so skipped text is compared again
        // on every tick.
        if (string.IsNullOrWhiteSpace(current) ||
            current.Length > MaxClipboardTextLength ||
            current == _lastClipboardText)
        {
            return;
        }

        _lastClipboardText = current;
        // Newest first: with a limit of 30, the 31st capture inserts at index 0 and then drops the
        // oldest entry at index 30.
        ClipboardHistory.Insert(0, new ClipboardEntry { Text = current, CopiedAt = DateTime.Now });
        while (ClipboardHistory.Count > MaxClipboardEntries)
        {
            ClipboardHistory.RemoveAt(ClipboardHistory.Count - 1);
        }

        SaveClipboardHistory();
    }

    /// <summary>
    /// Returns the clipboard text, or null if the clipboard is empty or busy
    /// (another process holding it). Failures here are normal at runtime and
    /// are not logged as errors.
    /// </summary>
    private static string? TryGetClipboardText()
    {
        try
        {
            return WinFormsClipboard.ContainsText() ? WinFormsClipboard.GetText() : null;
        }
        catch (ExternalException)
        {
            // CLIPBRD_E_CANT_OPEN — another app is holding the clipboard.
            return null;
        }
        catch (Exception ex)
        {
            Log.Warn("Reading clipboard", ex);
            return null;
        }
    }

    private static bool WriteJson<T>(string path, T value, string label)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"Saving {label}", ex);
            return false;
        }
    }
}
