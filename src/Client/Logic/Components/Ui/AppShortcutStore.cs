/*
 * Keeps one flat list of shortcuts behind a lock. SetShortcuts swaps out all entries of one source
 * at once and then raises OnShortcutsChanged after leaving the lock.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The app shortcuts the UI can offer; each source (a site) replaces its own shortcuts as a whole.
/// </summary>
public class AppShortcutStore
{
    private readonly object _lock = new();
    private readonly List<AppShortcut> _shortcuts = new();

    public event System.Action OnShortcutsChanged;

    public List<AppShortcut> Shortcuts
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it while other threads change the
                // store.
                return _shortcuts.ToList();
            }
        }
    }

    public void SetShortcuts(string source, IEnumerable<AppShortcut> shortcuts)
    {
        lock (_lock)
        {
            _shortcuts.RemoveAll(shortcut => shortcut.Source == source);
            // The new shortcuts are added as given; their Source is not set here.
            _shortcuts.AddRange(shortcuts);
        }
        OnShortcutsChanged?.Invoke();
    }

    public AppShortcut Find(string id)
    {
        lock (_lock)
        {
            // First match, or null when no shortcut has that id.
            return _shortcuts.Find(shortcut => shortcut.Id == id);
        }
    }
}

public class AppShortcut
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Uri { get; set; }
    public string Source { get; set; }
}
