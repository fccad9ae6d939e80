// Stand-in for LibVLCSharp.WPF's VideoView, used where that package is not available (Linux builds).
// It only holds the MediaPlayer that PlayerWindow hands it and draws no video.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public MediaPlayer? MediaPlayer { get; set; }
}
