using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SukiUI.Controls;

namespace BellaTix.Features.Filemgr;

public partial class FilemgrView : UserControl
{
    public FilemgrView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Row card double-tap runs the same command as the context menu's Open item.
    /// </summary>
    private void OnFileEntryDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Ignore senders that aren't a row card bound to a FileEntry.
        if (sender is not GlassCard { DataContext: FileEntry fileEntry })
        {
            return;
        }

        if (DataContext is FilemgrViewModel vm)
        {
            vm.OpenFileEntryCommand.Execute(fileEntry);
        }
    }
}
