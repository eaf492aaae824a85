using Avalonia.Headless.XUnit;
using Xunit;

public class FileOperationTests : DeviceFixture
{
    [AvaloniaFact]
    public async Task NewFileAndNewFolderAskForTheNameInCurrentPath()
    {
        await StartAsync();

        await AnswerAsync(Vm.NewFileCommand.ExecuteAsync(null), "todo list.txt");
        await AnswerAsync(Vm.NewFolderCommand.ExecuteAsync(null), "Photos");

        Assert.True(File.Exists(Device("sdcard/todo list.txt")));
        Assert.True(Directory.Exists(Device("sdcard/Photos")));
        Assert.Contains("todo list.txt", Names);
        Assert.True(Entry("Photos").IsDirectory);
    }

    [AvaloniaFact]
    public async Task CancelOrAnEmptyNameDoesNothing()
    {
        await StartAsync();
        // Snapshot taken after the first listing; cancelling must issue no further adb call.
        string before = AdbLog;

        await AnswerAsync(Vm.NewFolderCommand.ExecuteAsync(null), null);
        // An empty name is sent as a bare Enter.
        await AnswerAsync(Vm.NewFileCommand.ExecuteAsync(null), "");

        Assert.Equal(before, AdbLog);
        // Still only the fixture's Download, Music and notes.txt.
        Assert.Equal(3, Directory.GetFileSystemEntries(Device("sdcard")).Length);
    }

    [AvaloniaFact]
    public async Task RenameMovesTheEntryToTheNewName()
    {
        await StartAsync();

        // The apostrophe and space check that the name reaches the device intact.
        await AnswerAsync(Vm.RenameFileCommand.ExecuteAsync(Entry("notes.txt")), "it's notes.md");

        Assert.Equal("hello", File.ReadAllText(Device("sdcard/it's notes.md")));
        Assert.False(File.Exists(Device("sdcard/notes.txt")));
        Assert.Contains("it's notes.md", Names);
    }

    [AvaloniaFact]
    public async Task DeleteRemovesOneEntryAndDeleteCheckedRemovesEveryCheckedEntry()
    {
        await StartAsync();
        await Vm.DeleteFileCommand.ExecuteAsync(Entry("Music"));
        Assert.False(Directory.Exists(Device("sdcard/Music")));
        Assert.Equal(new[] { "Download", "notes.txt" }, Names);

        Directory.CreateDirectory(Device("sdcard/Keep"));
        // Keep is made straight on the device and stays unchecked; the refresh lists it.
        await Vm.RefreshCommand.ExecuteAsync(null);
        Entry("Download").IsSelected = true;
        Entry("notes.txt").IsSelected = true;
        await Vm.DeleteExportedFileCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "Keep" }, Directory.GetFileSystemEntries(Device("sdcard")).Select(Path.GetFileName));
        Assert.Equal(new[] { "Keep" }, Names);
    }

    [AvaloniaFact]
    public async Task CopyThenPasteCopiesAndCutThenPasteMovesOnce()
    {
        await StartAsync();
        Assert.False(Vm.CanPaste);
        Vm.CopyFileCommand.Execute(Entry("Music"));
        Vm.CutFileCommand.Execute(Entry("notes.txt"));
        // The last copy replaces the earlier cut, so the paste below copies Music instead of
        // moving notes.txt.
        Vm.CopyFileCommand.Execute(Entry("Music"));
        Assert.True(Vm.CanPaste);

        await Vm.OpenFileEntryCommand.ExecuteAsync(Entry("Download"));
        await Vm.PasteCommand.ExecuteAsync(null);
        Assert.Equal("la la", File.ReadAllText(Device("sdcard/Download/Music/song.mp3")));
        Assert.True(Directory.Exists(Device("sdcard/Music")));
        // A copy stays on the clipboard and can be pasted again; a cut clears it after one move.
        Assert.True(Vm.CanPaste);

        await Vm.NavigateUpCommand.ExecuteAsync(null);
        Vm.CutFileCommand.Execute(Entry("notes.txt"));
        await Vm.OpenFileEntryCommand.ExecuteAsync(Entry("Music"));
        await Vm.PasteCommand.ExecuteAsync(null);

        Assert.Equal("hello", File.ReadAllText(Device("sdcard/Music/notes.txt")));
        Assert.False(File.Exists(Device("sdcard/notes.txt")));
        Assert.False(Vm.CanPaste);
        Assert.Equal(new[] { "notes.txt", "song.mp3" }, Names);
    }

    [AvaloniaFact]
    public async Task PermissionCommandsChangeTheMode()
    {
        await StartAsync();
        string file = Device("sdcard/notes.txt");
        UnixFileMode Mode() => File.GetUnixFileMode(file);

        await Vm.ModifyPermissionsTo644Command.ExecuteAsync(Entry("notes.txt"));
        // Octal text parsed with base 8: "644" is 420, rw-r--r--.
        Assert.Equal((UnixFileMode)Convert.ToInt32("644", 8), Mode());
        Assert.Equal("-rw-r--r--", Entry("notes.txt").Permissions);
        // Adds execute for everyone: 644 becomes 755.
        await Vm.ModifyPermissionsToXCommand.ExecuteAsync(Entry("notes.txt"));
        Assert.Equal((UnixFileMode)Convert.ToInt32("755", 8), Mode());
        await Vm.ModifyPermissionsTo777Command.ExecuteAsync(Entry("notes.txt"));
        Assert.Equal((UnixFileMode)Convert.ToInt32("777", 8), Mode());
        await Vm.ModifyPermissionsTo755Command.ExecuteAsync(Entry("notes.txt"));
        Assert.Equal((UnixFileMode)Convert.ToInt32("755", 8), Mode());
        // The custom mode is typed into the dialog as octal digits.
        await AnswerAsync(Vm.ModifyPermissionsToCustomCommand.ExecuteAsync(Entry("notes.txt")), "600");
        Assert.Equal((UnixFileMode)Convert.ToInt32("600", 8), Mode());
    }
}
