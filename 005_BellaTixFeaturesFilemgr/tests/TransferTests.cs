using Avalonia.Headless.XUnit;
using Xunit;

public class TransferTests : DeviceFixture
{
    private string Home(string path) => Path.Combine(Temp, "home", path);

    [AvaloniaFact]
    public async Task ExtractToDesktopAndDownloadsPullsIntoFoldersMadeWhenMissing()
    {
        await StartAsync();

        // A fresh home has no Desktop or Downloads; the commands make them.
        await Vm.ExtractToDesktopCommand.ExecuteAsync(Entry("notes.txt"));
        await Vm.ExtractToDownloadsCommand.ExecuteAsync(Entry("Music"));

        Assert.Equal("hello", File.ReadAllText(Home("Desktop/notes.txt")));
        Assert.Equal("la la", File.ReadAllText(Home("Downloads/Music/song.mp3")));
    }

    [AvaloniaFact]
    public async Task OpeningAFilePullsItIntoATemporaryFolder()
    {
        await StartAsync();
        File.WriteAllText(Device("sdcard/opened-by-test.txt"), "open me");
        await Vm.RefreshCommand.ExecuteAsync(null);

        await Vm.OpenFileEntryCommand.ExecuteAsync(Entry("opened-by-test.txt"));

        // Searched at any depth below the BellaTix temp folder; Single fails if an earlier run
        // left a copy.
        string pulled = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "BellaTix"), "opened-by-test.txt", SearchOption.AllDirectories).Single();
        Assert.Equal("open me", File.ReadAllText(pulled));
        Assert.Equal("/sdcard", Vm.CurrentPath);
        // System temp lies outside Temp, so Dispose would not remove this.
        Directory.Delete(Path.GetDirectoryName(pulled)!, true);
    }

    [AvaloniaFact]
    public async Task ChosenFilesAndFolderArePushedIntoCurrentPathAndAnEntryPulledToAChosenFolder()
    {
        await StartAsync();
        Directory.CreateDirectory(Home("pics/2024"));
        File.WriteAllText(Home("a.txt"), "A");
        File.WriteAllText(Home("pics/2024/b.jpg"), "B");

        await Vm.ImportPathsAsync(new[] { Home("a.txt"), Home("pics") });

        Assert.Equal("A", File.ReadAllText(Device("sdcard/a.txt")));
        Assert.Equal("B", File.ReadAllText(Device("sdcard/pics/2024/b.jpg")));
        Assert.Contains("pics", Names);

        Entry("Music").IsSelected = true;
        // Checking the box makes Music the selected entry.
        Assert.Equal("Music", Vm.SelectedFileEntry?.Name);
        Assert.True(await Vm.PullAsync(Vm.SelectedFileEntry!, Home("chosen")));
        Assert.Equal("la la", File.ReadAllText(Home("chosen/Music/song.mp3")));
    }
}
