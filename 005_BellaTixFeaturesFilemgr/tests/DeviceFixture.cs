using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using BellaTix;
using BellaTix.Features.Filemgr;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DeviceFixture))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the program's main window over a temporary device folder served by stubs/adb, with a
/// temporary home; every adb call is logged to check how the device was asked.
/// </summary>
public abstract class DeviceFixture : IDisposable
{
    protected readonly string Temp = Directory.CreateTempSubdirectory("bellatix").FullName;
    protected Window Window = null!;
    protected FilemgrViewModel Vm = null!;

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    protected DeviceFixture()
    {
        string repo = AppContext.BaseDirectory;
        // Walks up from the output folder to the one holding BellaTix.sln, so tests must run from
        // inside the repository.
        while (!File.Exists(Path.Combine(repo, "BellaTix.sln")))
            repo = Path.GetDirectoryName(repo)!;
        string bin = Directory.CreateDirectory(Path.Combine(Temp, "bin")).FullName;
        // The wrapper appends each call's arguments as one log line, then hands the same arguments
        // to the repository stub.
        File.WriteAllText(Path.Combine(bin, "adb"), $"#!/usr/bin/env bash\nprintf '%s\\n' \"$*\" >> \"$ADB_LOG\"\nexec '{repo}/stubs/adb/adb' \"$@\"\n");
        // rwxr-xr-x: the script must be executable to run as adb.
        File.SetUnixFileMode(Path.Combine(bin, "adb"), (UnixFileMode)0b111_101_101);
        // Prepended so this wrapper shadows any adb already installed.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("ADB_LOG", Path.Combine(Temp, "adb.log"));
        Environment.SetEnvironmentVariable("ADB_STUB_ROOT", Path.Combine(Temp, "device"));
        // Desktop and Downloads then resolve under this home, inside Temp.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Temp, "home")).FullName);

        // Exactly three top-level entries; tests count and list them.
        Directory.CreateDirectory(Device("sdcard/Download"));
        Directory.CreateDirectory(Device("sdcard/Music"));
        File.WriteAllText(Device("sdcard/notes.txt"), "hello");
        File.WriteAllText(Device("sdcard/Music/song.mp3"), "la la");
    }

    public void Dispose() => Directory.Delete(Temp, true);

    protected string Device(string path) => Path.Combine(Temp, "device", path);

    protected string AdbLog => File.ReadAllText(Path.Combine(Temp, "adb.log"));

    protected FileEntry Entry(string name) => Vm.DirectoryEntries.Single(e => e.Name == name);

    protected string[] Names => Vm.DirectoryEntries.Select(e => e.Name).Order().ToArray();

    /// <summary>Starts the page as the program does and waits for its first listing.</summary>
    protected async Task StartAsync()
    {
        Window = App.CreateMainWindow();
        Window.Show();
        Vm = (FilemgrViewModel)((Control)Window.Content!).DataContext!;
        // Waiting for the first refresh keeps tests from reading an empty listing.
        await Vm.RefreshCommand.ExecutionTask!;
        Dispatcher.UIThread.RunJobs();
    }

    protected void Click(Control control, int times = 1)
    {
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), Window)!.Value;
        for (int i = 0; i < times; i++)
        {
            Window.MouseDown(point, MouseButton.Left);
            Window.MouseUp(point, MouseButton.Left);
        }
    }

    /// <summary>Runs a command that asks for a name and answers its dialog from the keyboard.</summary>
    protected async Task AnswerAsync(Task command, string? text)
    {
        // Spins the UI queue until the command opens its dialog, failing after 1000 rounds.
        for (int i = 0; Window.OwnedWindows.Count == 0; i++)
        {
            Assert.True(i < 1000, "no dialog was shown");
            Dispatcher.UIThread.RunJobs();
        }
        var dialog = Window.OwnedWindows[0];
        Dispatcher.UIThread.RunJobs();
        if (text == null)
        {
            dialog.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        }
        else
        {
            if (text.Length > 0)
                dialog.KeyTextInput(text);
            dialog.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        }
        // Awaited only now, since the command cannot finish until its dialog is answered.
        await command;
    }
}
