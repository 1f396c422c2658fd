// Stand-in for LibVLCSharp.WPF's VideoView (that package is not served here): a WinForms panel
// hosted in WPF whose window handle is handed to the LibVLC media player, which draws its video
// into it. Only the member the program uses, MediaPlayer, is provided.
using System.Windows.Forms.Integration;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : WindowsFormsHost
{
    private readonly System.Windows.Forms.Panel _surface = new() { BackColor = System.Drawing.Color.Black };
    private MediaPlayer? _mediaPlayer;

    public VideoView()
    {
        Child = _surface;
        // The panel gets its window once the host is shown, and a new one if it is ever re-created.
        _surface.HandleCreated += (_, _) =>
        {
            if (_mediaPlayer is not null) _mediaPlayer.Hwnd = _surface.Handle;
        };
    }

    /// <summary>The player whose video is drawn here.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (_mediaPlayer is not null) _mediaPlayer.Hwnd = System.IntPtr.Zero;
            _mediaPlayer = value;
            if (value is not null && _surface.IsHandleCreated) value.Hwnd = _surface.Handle;
        }
    }
}
