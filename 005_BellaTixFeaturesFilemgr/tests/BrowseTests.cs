using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using SukiUI.Controls;
using Xunit;

public class BrowseTests : DeviceFixture
{
    [AvaloniaFact]
    public async Task StartListsSdcard()
    {
        await StartAsync();

        Assert.Equal("/sdcard", Vm.CurrentPath);
        // The names appear in the order the device's listing gives them.
        Assert.Equal(new[] { "Download", "Music", "notes.txt" }, Names);
        // A size under 1024 bytes shows as whole bytes. A folder shows no size.
        Assert.Equal(("/sdcard/notes.txt", false, "5 B"), (Entry("notes.txt").FullPath, Entry("notes.txt").IsDirectory, Entry("notes.txt").FormattedSize));
        Assert.True(Entry("Music").IsDirectory);
        Assert.Equal("", Entry("Music").FormattedSize);
        Assert.StartsWith("-rw", Entry("notes.txt").Permissions);
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}$", Entry("notes.txt").LastModified);
        // The folder is quoted and given a trailing slash before ls runs.
        Assert.Contains("shell ls -la '/sdcard/'", AdbLog);
        Assert.Equal(new[] { "/", "/sdcard" }, Vm.QuickAccessItems.Select(i => i.Path));
        // Index 1 is the /sdcard quick access item, which matches the starting folder.
        Assert.True(Vm.QuickAccessItems[1].IsActive);
        // IsBusy falls back to false after every adb call.
        Assert.False(Vm.IsBusy);
    }

    [AvaloniaFact]
    public async Task DoubleTapOnAFolderRowOpensItAndAnEmptyFolderShowsTheEmptyText()
    {
        await StartAsync();
        var row = Window.GetVisualDescendants().OfType<GlassCard>().Single(c => c.DataContext is BellaTix.Features.Filemgr.FileEntry { Name: "Download" });

        // The double tap starts the command without waiting for it, so the test awaits its task.
        Click(row, times: 2);
        await Vm.OpenFileEntryCommand.ExecutionTask!;

        Assert.Equal("/sdcard/Download", Vm.CurrentPath);
        Assert.False(Vm.HasDirectoryEntries);
        Assert.Contains(Window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "This folder is empty." && t.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task UpGoesToTheParentUntilTheRoot()
    {
        await StartAsync();
        await Vm.OpenFileEntryCommand.ExecuteAsync(Entry("Music"));
        Assert.Equal(new[] { "song.mp3" }, Names);

        await Vm.NavigateUpCommand.ExecuteAsync(null);
        Assert.Equal("/sdcard", Vm.CurrentPath);
        // From "/sdcard" the last slash is at index 0, so Up goes to "/".
        await Vm.NavigateUpCommand.ExecuteAsync(null);

        Assert.Equal("/", Vm.CurrentPath);
        Assert.False(Vm.CanNavigateUp);
        Assert.Equal(new[] { "sdcard" }, Names);
    }

    [AvaloniaFact]
    public async Task TypedPathIsListedAndABadOneLeavesThePageAsItWas()
    {
        await StartAsync();
        var box = Window.GetVisualDescendants().OfType<TextBox>().Single();

        async Task TypeAsync(string path)
        {
            box.Focus();
            box.SelectAll();
            // SelectAll makes the typed path replace the old text, and Enter runs OpenPath.
            Window.KeyTextInput(path);
            Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            await Vm.OpenPathCommand.ExecutionTask!;
        }

        await TypeAsync("/sdcard/Music");
        Assert.Equal(new[] { "song.mp3" }, Names);
        var listed = Vm.DirectoryEntries;

        await TypeAsync("/sdcard/nothing");
        // A failed listing keeps the same collection instance, and the typed text stays in the
        // box.
        Assert.Same(listed, Vm.DirectoryEntries);
        Assert.Equal("/sdcard/nothing", box.Text);

        File.WriteAllText(Device("sdcard/Music/second.mp3"), "");
        // Refresh lists CurrentPath, so it is pointed back at the Music folder first.
        Vm.CurrentPath = "/sdcard/Music";
        await Vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "second.mp3", "song.mp3" }, Names);
    }

    [AvaloniaFact]
    public async Task QuickAccessGoesAddsAndRemoves()
    {
        await StartAsync();

        // A file is never added, so only Music joins, making three items.
        Vm.AddToQuickAccessCommand.Execute(Entry("notes.txt"));
        Vm.AddToQuickAccessCommand.Execute(Entry("Music"));
        var music = Assert.Single(Vm.QuickAccessItems, i => i.Path == "/sdcard/Music");
        Assert.Equal(3, Vm.QuickAccessItems.Count);

        await Vm.NavigateToQuickAccessCommand.ExecuteAsync(music);
        // The item navigated to becomes active, and /sdcard's item stops being active.
        Assert.Equal(("/sdcard/Music", true, false), (Vm.CurrentPath, music.IsActive, Vm.QuickAccessItems[1].IsActive));
        await Vm.NavigateToQuickAccessCommand.ExecuteAsync(Vm.QuickAccessItems[0]);
        Assert.Equal(new[] { "sdcard" }, Names);

        Vm.RemoveFromQuickAccessCommand.Execute(music);
        Assert.DoesNotContain(music, Vm.QuickAccessItems);
    }

    [AvaloniaFact]
    public async Task RootModeListsTheFolderAgainThroughSu()
    {
        await StartAsync();
        var rootMode = Window.GetVisualDescendants().OfType<CheckBox>().Single(c => c.Content as string == "Root mode");

        // The click switches IsRootMode and runs RootModeCommand, whose task is then awaited.
        Click(rootMode);
        await Vm.RootModeCommand.ExecutionTask!;

        Assert.True(Vm.IsRootMode);
        // The ls command is quoted once for the shell, then again as su's single argument.
        Assert.EndsWith("shell su -c 'ls -la '\\''/sdcard/'\\'''\n", AdbLog);
        Assert.Equal(new[] { "Download", "Music", "notes.txt" }, Names);
    }
}
