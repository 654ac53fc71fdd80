/*
 * Raises Changed when one file is written, created, deleted or renamed, or when a folder rename
 * moves it onto or off its path. Start puts two FileSystemWatchers on the folder above the file's
 * folder, and both cover subfolders. One is filtered to the file name and feeds
 * OnCustomTitleChanged and OnFolderRenamed. The other is unfiltered, takes only renames, and is
 * how a rename of the file's own folder is seen. Start, Stop and OnCustomTitleChanged share
 * _lockRootObject.
 */
using System;
using JumpList;
using JumpList.Automatic;
using System.IO;
using System.Diagnostics;


namespace Plugins.CustomTitle
{
  public class AutomaticDestinationWithTimestamp
  {
    private readonly AutomaticDestination automaticDestination;
    private readonly DateTime timestamp;

    public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
    {
      this.automaticDestination = automaticDestination;
      this.timestamp = timestamp;
    }

    public AutomaticDestination Destination => automaticDestination;

    public DateTime LastAccessTime => timestamp;
  }

  public class CustomTitleFileWatcher
  {
    private readonly object _lockRootObject = new object();

    private readonly string _path;
    private readonly string _pathDirectory;
    private readonly string _pathFilename;
    private readonly string _pathParentDirectory;

    private FileSystemWatcher _customTitleSetByPluginWatcher;
    private FileSystemWatcher _customTitleSetByAppWatcher;

    public event EventHandler Changed = delegate { };

    /// <summary>
    /// For C:\a\b\title.txt this gives folder C:\a\b, name title.txt and watched root C:\a. For a
    /// file directly in a drive root, the root is null and Start fails.
    /// </summary>
    public CustomTitleFileWatcher(string path)
    {
      _path = path;
      _pathDirectory = Path.GetDirectoryName(path);
      _pathFilename = Path.GetFileName(_path);
      _pathParentDirectory = Path.GetDirectoryName(_pathDirectory);
    }

    public void Start()
    {
      lock (_lockRootObject)
      {
        // A failure is only logged to an attached debugger and the caller is not told. If the
        // second watcher fails, the first keeps running.
        try
        {
          _customTitleSetByPluginWatcher = new FileSystemWatcher(_pathParentDirectory, _pathFilename);
          _customTitleSetByPluginWatcher.IncludeSubdirectories = true;
          _customTitleSetByPluginWatcher.Changed += OnCustomTitleChanged;
          _customTitleSetByPluginWatcher.Created += OnCustomTitleChanged;
          _customTitleSetByPluginWatcher.Deleted += OnCustomTitleChanged;
          _customTitleSetByPluginWatcher.Renamed += OnFolderRenamed;
          _customTitleSetByPluginWatcher.EnableRaisingEvents = true;

          // This watcher has no filter because renaming C:\a\b to C:\a\c gives no name that
          // matches the file-name filter, so the filtered watcher would not report it.
          _customTitleSetByAppWatcher = new FileSystemWatcher(_pathParentDirectory);
          _customTitleSetByAppWatcher.IncludeSubdirectories = true;
          _customTitleSetByAppWatcher.Renamed += OnFolderRenamed;
          _customTitleSetByAppWatcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
          Debugger.Log(0, null, ex.ToString());
        }
      }
    }

    public void Stop()
    {
      lock (_lockRootObject)
      {
        if (_customTitleSetByPluginWatcher != null)
        {
          _customTitleSetByPluginWatcher.EnableRaisingEvents = false;
          _customTitleSetByPluginWatcher.Changed -= OnCustomTitleChanged;
          _customTitleSetByPluginWatcher.Created -= OnCustomTitleChanged;
          _customTitleSetByPluginWatcher.Deleted -= OnCustomTitleChanged;
          _customTitleSetByPluginWatcher.Renamed -= OnFolderRenamed;
          _customTitleSetByPluginWatcher.Dispose();
          _customTitleSetByPluginWatcher = null;
        }

        if (_customTitleSetByAppWatcher != null)
        {
          _customTitleSetByAppWatcher.EnableRaisingEvents = false;
          _customTitleSetByAppWatcher.Renamed -= OnFolderRenamed;
          _customTitleSetByAppWatcher.Dispose();
          _customTitleSetByAppWatcher = null;
        }
      }
    }

    private void OnCustomTitleChanged(
      object value,
      FileSystemEventArgs e)
    {
      // Events that arrive after Stop has nulled the watcher are dropped here, and Changed
      // handlers on this path run with the lock held.
      lock (_lockRootObject)
      {
        if (_customTitleSetByPluginWatcher == null)
          return;

        // The file-name filter also matches files such as C:\a\other\title.txt, so only the exact
        // path passes this check.
        if (string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
        {
          OnFileChanged();
        }
      }
    }

    /// <summary>
    /// Both watchers feed this handler, so a single rename of the file itself can raise Changed
    /// twice.
    /// </summary>
    private void OnFolderRenamed(
      object value,
      RenamedEventArgs e)
    {
      // Example: C:\a\b is renamed to C:\a\c and C:\a\c\title.txt exists, so the file has left the
      // watched path.
      if (string.Compare(e.OldFullPath, _pathDirectory, StringComparison.OrdinalIgnoreCase) == 0
          && File.Exists(Path.Combine(e.FullPath, _pathFilename)))
      {
        OnFileChanged();
      }
      else if (string.Compare(e.FullPath, _pathDirectory, StringComparison.OrdinalIgnoreCase) == 0
               && File.Exists(Path.Combine(e.FullPath, _pathFilename)))
      {
        // A folder was renamed to C:\a\b and holds title.txt, so the file now appears at the
        // watched path.
        OnFileChanged();
      }
      else if (string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0
               || string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
      {
        // The file itself was renamed to or from the watched name.
        OnFileChanged();
      }
    }

    private void OnFileChanged()
    {
      Changed?.Invoke(this, System.EventArgs.Empty);
    }
  }
}
