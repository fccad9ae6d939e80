/*
 * Draws a six-hour TV guide: channel rows carry programme buttons placed on a time axis, with a
 * half-hour header above them. The window start _startUtc is shared state. The Earlier, Later and
 * Now buttons move it, then LoadGuideAsync fetches that span from App.Database and Render rebuilds
 * every row from the result. Clicking a programme fills the detail panel, and double-clicking a
 * programme or clicking a channel name sends that channel to PlayerLauncher. Horizontal scrolling
 * of the rows is mirrored onto the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Vellario.Core.Models;

namespace Vellario.App.Views
{
    public partial class EpgView : UserControl
    {
        /// <summary>
        /// Width of the fixed channel-name column; each row's width is this plus the timeline
        /// width.
        /// </summary>
        private const double ChannelWidth = 220;
        /// <summary>
        /// Horizontal scale for all time-to-pixel conversions; a half hour is 120 px.
        /// </summary>
        private const double PixelsPerHour = 240;
        private readonly TimeSpan _span = TimeSpan.FromHours(6);
        /// <summary>
        /// Left edge of the visible window, kept on a half-hour boundary by FloorHalfHour or by the
        /// 3-hour steps.
        /// </summary>
        private DateTime _startUtc;
        private List<GuideChannel> _guide = new();

        public EpgView()
        {
            InitializeComponent();

            _startUtc = FloorHalfHour(DateTime.UtcNow);
            Loaded += async (_, _) => await LoadGuideAsync();
        }

        /// <summary>
        /// Drops seconds and rounds minutes down to :00 or :30, so 14:47:12 becomes 14:30:00. The
        /// result is always stamped as UTC whatever the input's kind.
        /// </summary>
        private static DateTime FloorHalfHour(DateTime d)
        {
            return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute < 30 ? 0 : 30, 0, DateTimeKind.Utc);
        }

        private async Task LoadGuideAsync()
        {
            StatusText.Text = "Loading guide...";

            // Takes a copy before the await, so the check below can tell whether the window moved
            // while the query ran.
            var startUtc = _startUtc;
            var guide = await App.Database.GetGuideAsync(startUtc, startUtc + _span);
            if (startUtc != _startUtc) return; // a later click moved the guide; its own load draws it
            _guide = guide;

            Render();

            StatusText.Text =
                $"{_guide.Count:N0} mapped channels • {_startUtc.ToLocalTime():ddd MMM d, h:mm tt} – {(_startUtc + _span).ToLocalTime():h:mm tt}";
        }

        private void Render()
        {
            GuideRows.Children.Clear();
            TimeHeader.Children.Clear();

            // 6 h × 240 px gives a 1440 px timeline, shared by the header and every row lane.
            var width = _span.TotalHours * PixelsPerHour;
            TimeHeader.Width = width;

            // Thirteen labels, 0 to 360 minutes in 30-minute steps; the last one sits at the right
            // edge (x = 1440). The count is fixed here and does not follow _span.
            for (var i = 0; i <= 12; i++)
            {
                var t = _startUtc.AddMinutes(i * 30);

                var label = new TextBlock
                {
                    Text = t.ToLocalTime().ToString("h:mm tt"),
                    Foreground = Brushes.White,
                    Margin = new Thickness(5, 12, 0, 0)
                };

                Canvas.SetLeft(label, i * PixelsPerHour / 2);
                TimeHeader.Children.Add(label);
            }

            foreach (var gc in _guide)
                GuideRows.Children.Add(BuildRow(gc, width));
        }

        private UIElement BuildRow(GuideChannel gc, double timeline)
        {
            // Each row has two columns: the channel button takes 220 px, and a canvas lane takes
            // the rest.
            var row = new Grid
            {
                Height = 72,
                Width = ChannelWidth + timeline,
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                Margin = new Thickness(0, 0, 0, 1)
            };

            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ChannelWidth) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(timeline) });

            var header = new Button
            {
                Content = gc.Channel.Name,
                Tag = gc.Channel,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 0, 6, 0),
                Background = new SolidColorBrush(Color.FromRgb(24, 24, 24)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };

            header.Click += Channel_Click;
            row.Children.Add(header);

            var lane = new Canvas
            {
                Width = timeline,
                Height = 72,
                ClipToBounds = true
            };

            Grid.SetColumn(lane, 1);
            row.Children.Add(lane);

            foreach (var p in gc.Programmes)
            {
                // Clamps the programme to the window. For a window starting at 14:00, a
                // 13:00–15:00 show draws from 14:00 at left 0 with width 240 − 3 = 237.
                var start = p.StartUtc < _startUtc ? _startUtc : p.StartUtc;
                var end = p.EndUtc > _startUtc + _span ? _startUtc + _span : p.EndUtc;

                var left = (start - _startUtc).TotalHours * PixelsPerHour;
                // The 3 px subtraction leaves a gap between adjacent blocks. The 36 px floor keeps
                // very short or fully clamped programmes clickable.
                var widthProgram = Math.Max(36, (end - start).TotalHours * PixelsPerHour - 3);

                var b = new Button
                {
                    Content = $"{p.Title}\n{p.StartUtc.ToLocalTime():h:mm}–{p.EndUtc.ToLocalTime():h:mm tt}",
                    Tag = new ProgrammeSelection(gc.Channel, p),
                    Width = widthProgram,
                    Height = 66,
                    Padding = new Thickness(7, 3, 7, 3),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromRgb(49, 72, 89)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(70, 95, 112)),
                    ToolTip = p.Description
                };

                b.Click += Programme_Click;
                b.MouseDoubleClick += Programme_DoubleClick;

                Canvas.SetLeft(b, left);
                Canvas.SetTop(b, 3);
                lane.Children.Add(b);
            }

            return row;
        }

        private void Programme_Click(object s, RoutedEventArgs e)
        {
            if (s is Button b && b.Tag is ProgrammeSelection item)
            {
                DetailTitle.Text = $"{item.Channel.Name} — {item.Program.Title}";
                DetailTime.Text = $"{item.Program.StartUtc.ToLocalTime():g} – {item.Program.EndUtc.ToLocalTime():t}";
                // Falls back to the subtitle, then to empty, when there is no description.
                DetailDescription.Text = item.Program.Description ?? item.Program.Subtitle ?? "";
            }
        }

        private void Programme_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (s is Button b && b.Tag is ProgrammeSelection item)
                Play(item.Channel);
        }

        private void Channel_Click(object s, RoutedEventArgs e)
        {
            if (s is Button b && b.Tag is Channel c)
                Play(c);
        }

        private void Play(Channel c)
        {
            // Channels without a stream URL are silently ignored.
            if (string.IsNullOrWhiteSpace(c.StreamUrl))
                return;

            PlayerLauncher.Play(c, Window.GetWindow(this));
        }

        private async void Earlier_Click(object s, RoutedEventArgs e)
        {
            // A 3-hour step is half the 6-hour window, so half of the old view stays on screen.
            _startUtc = _startUtc.AddHours(-3);
            await LoadGuideAsync();
        }

        private async void Later_Click(object s, RoutedEventArgs e)
        {
            _startUtc = _startUtc.AddHours(3);
            await LoadGuideAsync();
        }

        private async void Now_Click(object s, RoutedEventArgs e)
        {
            _startUtc = FloorHalfHour(DateTime.UtcNow);
            await LoadGuideAsync();
        }

        private void GuideScroll_ScrollChanged(object s, ScrollChangedEventArgs e)
        {
            // Keeps the header aligned with the rows; vertical-only scrolling is ignored.
            if (e.HorizontalChange != 0)
                HeaderScroll.ScrollToHorizontalOffset(e.HorizontalOffset);
        }

        /// <summary>
        /// Carried in a programme button's Tag so the click handlers get both the channel and the
        /// programme.
        /// </summary>
        private record ProgrammeSelection(Channel Channel, EpgProgramme Program);
    }
}
