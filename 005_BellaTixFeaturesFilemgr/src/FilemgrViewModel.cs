using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using BellaTix.Assets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace BellaTix.Features.Filemgr;

/// <summary>
/// The file manager page: browses and manages the device's files by running <c>adb</c> from PATH.
/// </summary>
public partial class FilemgrViewModel : ObservableObject
{
    // perms, links, owner, group, size (or "major, minor" of a device node), date, time, name
    private static readonly Regex ListingLine = new(
        @"^(?<perms>[-dlcbps][-rwxsStT]{9}\S*)\s+\d+\s+\S+\s+\S+\s+(?<size>\d+(?:,\s*\d+)?)\s+(?<date>\d{4}-\d{2}-\d{2})\s+(?<time>\d{2}:\d{2})\s+(?<name>.+)$");

    /// <summary>
    /// Holds the entry itself, so a paste uses the path it had when copied or cut.
    /// </summary>
    private FileEntry? _clipboard;
    private bool _clipboardIsCut;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanNavigateUp))]
    private string _currentPath = "/sdcard";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isRootMode;

    [ObservableProperty]
    private bool _canPaste;

    /// <summary>
    /// ListAsync always swaps in a new collection, and only that raises HasDirectoryEntries and
    /// SelectedFileEntry. Adding to or removing from the current collection does not.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDirectoryEntries), nameof(SelectedFileEntry))]
    private ObservableCollection<FileEntry> _directoryEntries = new();

    public FilemgrViewModel()
    {
        // The field's initial "/sdcard" never runs OnCurrentPathChanged, so the quick access marks
        // are set here.
        UpdateActiveQuickAccess();
        // Started without awaiting, so the first listing finishes after construction.
        RefreshCommand.Execute(null);
    }

    public ObservableCollection<QuickAccessItem> QuickAccessItems { get; } = new()
    {
        new QuickAccessItem { Name = "/", Path = "/", Icon = MaterialIconKind.Harddisk },
        new QuickAccessItem { Name = "sdcard", Path = "/sdcard", Icon = MaterialIconKind.Sd }
    };

    /// <summary>
    /// "/", "" and "/sdcard/../" style trailing slashes normalize first. For example, "/" gives
    /// false and "/sdcard/" gives true.
    /// </summary>
    public bool CanNavigateUp => NormalizePath(CurrentPath) != "/";

    public bool HasDirectoryEntries => DirectoryEntries.Count > 0;

    /// <summary>The first entry whose box is checked.</summary>
    public FileEntry? SelectedFileEntry => DirectoryEntries.FirstOrDefault(e => e.IsSelected);

    partial void OnCurrentPathChanged(string value) => UpdateActiveQuickAccess();

    private void UpdateActiveQuickAccess()
    {
        // Only CurrentPath is normalized here. Item paths are compared exactly as stored.
        foreach (var item in QuickAccessItems)
            item.IsActive = item.Path == NormalizePath(CurrentPath);
    }

    [RelayCommand]
    private async Task OpenFileEntry(FileEntry? entry)
    {
        if (entry == null)
            return;
        if (entry.IsDirectory)
        {
            await ListAsync(entry.FullPath);
            return;
        }

        // Each open pulls into a fresh folder, so earlier copies of the same name are never
        // overwritten. The launched file is that folder plus the entry's name.
        string folder = Path.Combine(Path.GetTempPath(), "BellaTix", Guid.NewGuid().ToString("N"));
        if (await PullAsync(entry, folder) && TopLevel is { } topLevel)
            await topLevel.Launcher.LaunchFileInfoAsync(new FileInfo(Path.Combine(folder, entry.Name)));
    }

    [RelayCommand]
    private Task NavigateUp()
    {
        string path = NormalizePath(CurrentPath);
        // "/sdcard/Music" gives "/sdcard". "/sdcard" has its last slash at index 0, so it gives
        // "/". "/" stays "/".
        return ListAsync(path.LastIndexOf('/') <= 0 ? "/" : path[..path.LastIndexOf('/')]);
    }

    [RelayCommand]
    private Task Refresh() => ListAsync(CurrentPath);

    [RelayCommand]
    private Task OpenPath() => ListAsync(CurrentPath);

    [RelayCommand]
    private Task NavigateToQuickAccess(QuickAccessItem? item) => item == null ? Task.CompletedTask : ListAsync(item.Path);

    [RelayCommand]
    private void AddToQuickAccess(FileEntry? entry)
    {
        // Only folders are added, and never twice for the same path. IsActive is set here because
        // OnCurrentPathChanged only runs when the path changes.
        if (entry is { IsDirectory: true } && QuickAccessItems.All(i => i.Path != entry.FullPath))
            QuickAccessItems.Add(new QuickAccessItem { Name = entry.Name, Path = entry.FullPath, IsActive = entry.FullPath == CurrentPath });
    }

    [RelayCommand]
    private void RemoveFromQuickAccess(QuickAccessItem? item)
    {
        if (item != null)
            QuickAccessItems.Remove(item);
    }

    /// <summary>The check box has already switched IsRootMode; the folder is listed again in that mode.</summary>
    [RelayCommand]
    private Task RootMode() => ListAsync(CurrentPath);

    [RelayCommand]
    private Task NewFile() => AskAndRunAsync(Resources.Filemgr_File, string.Empty, name => $"touch {Quote(Child(name))}");

    [RelayCommand]
    private Task NewFolder() => AskAndRunAsync(Resources.Filemgr_Folder, string.Empty, name => $"mkdir {Quote(Child(name))}");

    [RelayCommand]
    private Task RenameFile(FileEntry? entry) => entry == null ? Task.CompletedTask
        : AskAndRunAsync(Resources.Filemgr_Rename, entry.Name, name => $"mv {Quote(entry.FullPath)} {Quote(Child(name))}");

    /// <summary>
    /// -r also removes a folder with its contents.
    /// </summary>
    [RelayCommand]
    private Task DeleteFile(FileEntry? entry) => entry == null ? Task.CompletedTask : RunAndRefreshAsync($"rm -rf {Quote(entry.FullPath)}");

    /// <summary>Removes every entry whose box is checked.</summary>
    [RelayCommand]
    private Task DeleteExportedFile()
    {
        var selected = DirectoryEntries.Where(e => e.IsSelected).ToList();
        // Every checked entry goes into one rm command, each path quoted separately. With none
        // checked, nothing runs.
        return selected.Count == 0 ? Task.CompletedTask : RunAndRefreshAsync("rm -rf " + string.Join(' ', selected.Select(e => Quote(e.FullPath))));
    }

    [RelayCommand]
    private void CopyFile(FileEntry? entry) => Remember(entry, cut: false);

    [RelayCommand]
    private void CutFile(FileEntry? entry) => Remember(entry, cut: true);

    private void Remember(FileEntry? entry, bool cut)
    {
        if (entry == null)
            return;
        _clipboard = entry;
        _clipboardIsCut = cut;
        CanPaste = true;
    }

    [RelayCommand]
    private async Task Paste()
    {
        if (_clipboard == null)
            return;
        // The target is the current folder at paste time plus the source's name. Both are built
        // before the clipboard is cleared.
        string source = Quote(_clipboard.FullPath), target = Quote(Child(_clipboard.Name));
        if (_clipboardIsCut)
        {
            // A cut is cleared before the move, so a second paste can't move it again. A copy
            // stays for further pastes.
            _clipboard = null;
            CanPaste = false;
            await RunAndRefreshAsync($"mv {source} {target}");
        }
        else
        {
            await RunAndRefreshAsync($"cp -r {source} {target}");
        }
    }

    [RelayCommand]
    private Task ModifyPermissionsToX(FileEntry? entry) => ChmodAsync(entry, "+x");

    [RelayCommand]
    private Task ModifyPermissionsTo644(FileEntry? entry) => ChmodAsync(entry, "644");

    [RelayCommand]
    private Task ModifyPermissionsTo755(FileEntry? entry) => ChmodAsync(entry, "755");

    [RelayCommand]
    private Task ModifyPermissionsTo777(FileEntry? entry) => ChmodAsync(entry, "777");

    /// <summary>
    /// The typed mode is quoted because it comes from the user.
    /// </summary>
    [RelayCommand]
    private Task ModifyPermissionsToCustom(FileEntry? entry) => entry == null ? Task.CompletedTask
        : AskAndRunAsync(Resources.Filemgr_CustomPermissions, string.Empty, mode => $"chmod {Quote(mode)} {Quote(entry.FullPath)}");

    /// <summary>
    /// The mode is inserted unquoted, so callers pass only fixed modes.
    /// </summary>
    private Task ChmodAsync(FileEntry? entry, string mode) =>
        entry == null ? Task.CompletedTask : RunAndRefreshAsync($"chmod {mode} {Quote(entry.FullPath)}");

    [RelayCommand]
    private async Task Import()
    {
        if (TopLevel is not { } topLevel)
            return;
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Resources.Filemgr_Import, AllowMultiple = true });
        // Picked items without a local path are dropped.
        await ImportPathsAsync(files.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    [RelayCommand]
    private async Task ImportFolder()
    {
        if (TopLevel is not { } topLevel)
            return;
        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Resources.Filemgr_Import });
        await ImportPathsAsync(folders.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    /// <summary>Pushes each chosen file or folder into CurrentPath, then lists it again.</summary>
    public async Task ImportPathsAsync(IEnumerable<string> localPaths)
    {
        // Enumerated once. An empty list runs no adb and does not list the folder again.
        var paths = localPaths.ToList();
        if (paths.Count == 0)
            return;
        foreach (string path in paths)
            await RunAdbAsync("push", path, NormalizePath(CurrentPath) + "/");
        await ListAsync(CurrentPath);
    }

    [RelayCommand]
    private async Task Export(FileEntry? entry)
    {
        // Nothing happens unless there is an entry and a folder was picked.
        if (entry != null && await PickFolderAsync() is { } folder)
            await PullAsync(entry, folder);
    }

    [RelayCommand]
    private Task ExtractToDesktop(FileEntry? entry) => entry == null ? Task.CompletedTask
        : PullAsync(entry, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify));

    [RelayCommand]
    private Task ExtractToDownloads(FileEntry? entry) => entry == null ? Task.CompletedTask
        : PullAsync(entry, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));

    [RelayCommand]
    private Task ExtractToCustomDir(FileEntry? entry) => Export(entry);

    /// <summary>Pulls an entry into a local folder, which is made when missing.</summary>
    public async Task<bool> PullAsync(FileEntry entry, string localFolder)
    {
        // Does nothing when the folder already exists.
        Directory.CreateDirectory(localFolder);
        // True only when adb exits with 0.
        return await RunAdbAsync("pull", entry.FullPath, localFolder) != null;
    }

    private async Task<string?> PickFolderAsync()
    {
        if (TopLevel is not { } topLevel)
            return null;
        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Resources.Filemgr_Export });
        // Gives null when the picker is cancelled or the folder has no local path. Only the first
        // folder is used.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }

    /// <summary>The main window, which gives the pickers, the launcher and the dialogs' owner.</summary>
    public TopLevel? TopLevel { get; set; }

    private async Task AskAndRunAsync(string title, string text, Func<string, string> command)
    {
        // The dialog needs a Window owner. Any other TopLevel makes this do nothing.
        if (TopLevel is not Window owner)
            return;
        string? answer = await new InputDialog(title, text).ShowDialog<string?>(owner);
        // A cancelled or blank answer runs nothing. The command gets the trimmed text.
        if (!string.IsNullOrWhiteSpace(answer))
            await RunAndRefreshAsync(command(answer.Trim()));
    }

    private async Task RunAndRefreshAsync(string command)
    {
        await ShellAsync(command);
        // The folder is listed again whether or not the command succeeded.
        await ListAsync(CurrentPath);
    }

    /// <summary>Lists a device folder; a folder that can't be listed leaves the page as it was.</summary>
    private async Task ListAsync(string path)
    {
        string folder = NormalizePath(path);
        // The trailing slash makes ls list the contents of a link such as /sdcard rather than the
        // link itself. For "/", trimming then adding gives "/".
        string? listing = await ShellAsync($"ls -la {Quote(folder.TrimEnd('/') + "/")}");
        // Returning here leaves DirectoryEntries and CurrentPath untouched.
        if (listing == null)
            return;

        var entries = new ObservableCollection<FileEntry>();
        foreach (string line in listing.Split('\n'))
        {
            // A trailing '\r' is dropped so CRLF output still matches. Lines such as the "total"
            // line don't match and are skipped.
            var match = ListingLine.Match(line.TrimEnd('\r'));
            if (!match.Success)
                continue;
            string perms = match.Groups["perms"].Value, name = match.Groups["name"].Value;
            // A link's name is cut before " -> ": "sdcard -> /storage/self/primary" becomes
            // "sdcard".
            if (perms[0] == 'l' && name.IndexOf(" -> ", StringComparison.Ordinal) is var arrow and >= 0)
                name = name[..arrow];
            if (name is "." or "..")
                continue;
            // Every link counts as a folder, whatever it points to.
            bool isDirectory = perms[0] is 'd' or 'l';
            var entry = new FileEntry
            {
                Name = name,
                FullPath = folder == "/" ? "/" + name : folder + "/" + name,
                IsDirectory = isDirectory,
                Permissions = perms,
                FormattedSize = isDirectory ? string.Empty : FormatSize(match.Groups["size"].Value),
                LastModified = match.Groups["date"].Value + " " + match.Groups["time"].Value
            };
            // Lets a checked box raise SelectedFileEntry.
            entry.PropertyChanged += OnEntryPropertyChanged;
            entries.Add(entry);
        }

        // CurrentPath changes only after a successful listing, which also updates the quick access
        // marks.
        DirectoryEntries = entries;
        CurrentPath = folder;
    }

    private void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FileEntry.IsSelected))
            OnPropertyChanged(nameof(SelectedFileEntry));
    }

    private Task<string?> ShellAsync(string command) =>
        RunAdbAsync("shell", IsRootMode ? $"su -c {Quote(command)}" : command);

    /// <summary>Runs adb; the standard output, or null when adb fails.</summary>
    private async Task<string?> RunAdbAsync(params string[] args)
    {
        IsBusy = true;
        try
        {
            // Each argument is passed to adb as its own item, so no local shell splits or expands
            // it.
            var info = new ProcessStartInfo("adb") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info)!;
            // Both streams are read before waiting for exit, so a full pipe can't stall adb.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode == 0)
                return await output;
            Console.Error.WriteLine($"adb {string.Join(' ', args)}: {(await error).Trim()}");
            return null;
        }
        catch (Win32Exception ex)
        {
            Console.Error.WriteLine($"adb could not be started: {ex.Message}");
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// With CurrentPath "/" this gives "/name". With "/sdcard/" it gives "/sdcard/name".
    /// </summary>
    private string Child(string name) => NormalizePath(CurrentPath).TrimEnd('/') + "/" + name;

    private static string NormalizePath(string? path)
    {
        // Null, "" and "/" give "/". "sdcard/" gives "/sdcard". " /sdcard/Music/ " gives
        // "/sdcard/Music".
        string trimmed = (path ?? string.Empty).Trim().TrimEnd('/');
        return trimmed.Length == 0 ? "/" : trimmed.StartsWith('/') ? trimmed : "/" + trimmed;
    }

    /// <summary>Quotes a word for the device's shell.</summary>
    private static string Quote(string value) => "'" + value.Replace("'", @"'\''") + "'";

    private static string FormatSize(string size)
    {
        // A device node's "major, minor" doesn't parse and is shown as it is.
        if (!long.TryParse(size, out long bytes))
            return size;
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int unit = 0;
        // Stops at TB, so larger sizes stay in TB. 1536 gives 1.5 KB.
        for (; value >= 1024 && unit < units.Length - 1; unit++)
            value /= 1024;
        // Under 1024 the exact byte count is shown, for example "5 B". The invariant culture
        // always gives a '.' decimal point.
        return unit == 0 ? $"{bytes} B" : value.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
    }
}
