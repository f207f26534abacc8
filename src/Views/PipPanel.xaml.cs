/*
 * Shows a media player's video in a picture-in-picture box that the user can drag and snap to one
 * of six spots. The saved spot is read from settings at construction. On the first Loaded, the
 * parent is captured, its size changes resize the box, and the spot is applied as alignment plus
 * fixed margins. A press on the overlay captures the mouse. Moves past a 4 px threshold switch to
 * absolute Margin positioning. Losing capture snaps the box to the nearest left or right column
 * and third of the height, then saves that spot.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LibVLCSharp.Shared;

namespace TVBrowser.Views
{
    public partial class PipPanel : UserControl
    {
        /// <summary>
        /// Side gap for every anchor; TopMargin and BottomMargin also bound the centred row,
        /// keeping it between the title and transport bars.
        /// </summary>
        private const double EdgeMargin = 20;
        private const double TopMargin = 72;    // clear the title bar buttons
        private const double BottomMargin = 152; // clear the transport bar

        /// <summary>
        /// Re-raised for each preview mouse move over the overlay, just before the controls fade
        /// in.
        /// </summary>
        public event MouseEventHandler UserMouseMove;

        /// <summary>
        /// Current snap anchor, persisted in settings by its enum name.
        /// </summary>
        private PipPosition _position;
        /// <summary>
        /// The parent, set once on the first Loaded; while null, sizing, dragging and snapping do
        /// nothing.
        /// </summary>
        private FrameworkElement _container;

        // Drag state: the grip point and the panel's top-left at grab time.
        // Drag lags the cursor by ~4 px first, so a plain click is unaffected.
        private Point? _dragStart;
        private Point _dragStartTopLeft;
        /// <summary>
        /// Set once movement passes the threshold; tells a drag from a click when capture is lost.
        /// </summary>
        private bool _isDragging;

        public PipPanel()
        {
            InitializeComponent();
            // An unset or unrecognised stored name falls back to MiddleRight.
            if (!Enum.TryParse(Properties.Settings.Default.PipPosition, out _position))
                _position = PipPosition.MiddleRight;
        }

        public void Attach(MediaPlayer mediaPlayer)
        {
            PipVideoView.MediaPlayer = mediaPlayer;
        }

        private void PipPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again if the panel is re-added to the tree; the guard prevents a
            // second SizeChanged handler.
            if (_container != null)
                return;
            _container = (FrameworkElement)Parent;
            _container.SizeChanged += (s, args) => UpdateSize();
            UpdateSize();
            ApplyPosition();
        }

        private void UpdateSize()
        {
            if (_container == null)
                return;
            // 30% of the container width, kept between 280 and 720, at 16:9.
            Width = Math.Clamp(_container.ActualWidth * 0.30, 280, 720);
            // A 1600-wide container gives 480 × 270; a 600-wide one hits the 280 floor, giving 280
            // × 157.5.
            Height = Width * 9 / 16;
        }

        private void ApplyPosition()
        {
            // Left-column anchors align left and all others right; bottom anchors fall to the
            // switch's default arm.
            var left = (_position is PipPosition.TopLeft or PipPosition.MiddleLeft
                or PipPosition.BottomLeft);
            HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            VerticalAlignment = _position switch
            {
                PipPosition.TopLeft or PipPosition.TopRight => VerticalAlignment.Top,
                PipPosition.MiddleLeft or PipPosition.MiddleRight => VerticalAlignment.Center,
                _ => VerticalAlignment.Bottom
            };
            // Also discards any absolute Margin left behind by a drag.
            Margin = new Thickness(EdgeMargin, TopMargin, EdgeMargin, BottomMargin);
        }

        private void PipOverlay_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            UserMouseMove?.Invoke(sender, e);
            // Fades the controls fully in over 0.1 s on each move, replacing any running fade-out.
            PipControls.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromSeconds(0.1)));
        }

        private void PipOverlay_MouseLeave(object sender, MouseEventArgs e)
        {
            // While a press is in progress, leaving the overlay doesn't hide the controls.
            if (_dragStart.HasValue)
                return;
            PipControls.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, TimeSpan.FromSeconds(1)));
        }

        private void PipOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_container == null)
                return;
            // Both points are in container coordinates, so drag offsets add straight onto the
            // starting top-left.
            _dragStart = e.GetPosition(_container);
            _dragStartTopLeft = TranslatePoint(new Point(0, 0), _container);
            _isDragging = false;
            // Capture keeps move and release events coming even when the cursor leaves the
            // overlay.
            PipOverlay.CaptureMouse();
            e.Handled = true;
        }

        private void PipOverlay_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragStart is not { } start || _container == null)
                return;
            var relative = e.GetPosition(_container);
            var dx = relative.X - start.X;
            var dy = relative.Y - start.Y;
            // Under 4 px on both axes the press still counts as a click; once dragging has
            // started, every move is followed.
            if (!_isDragging && Math.Abs(dx) < 4 && Math.Abs(dy) < 4)
                return;
            _isDragging = true;
            // Drop any alignment so Margin positions the panel directly.
            var left = Math.Clamp(_dragStartTopLeft.X + dx, 0,
                Math.Max(0, _container.ActualWidth - ActualWidth));
            var top = Math.Clamp(_dragStartTopLeft.Y + dy, 0,
                Math.Max(0, _container.ActualHeight - ActualHeight));
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            Margin = new Thickness(left, top, 0, 0);
        }

        private void PipOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragStart.HasValue)
                return;
            PipOverlay.ReleaseMouseCapture(); // LostMouseCapture finishes the drag
            e.Handled = true;
        }

        private void PipOverlay_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (!_dragStart.HasValue)
                return;
            _dragStart = null;
            // A click with no drag just clears the grip and keeps the current anchor.
            if (!_isDragging || _container == null)
                return;
            _isDragging = false;
            // Snap to the left or right side, top, middle or bottom, under the panel's center.
            var center = TranslatePoint(new Point(ActualWidth / 2, ActualHeight / 2), _container);
            var isLeft = center.X < _container.ActualWidth / 2;
            // In a 900-high container, a centre at y = 500 lies in the middle third (300–600),
            // giving row 1.
            var row = center.Y < _container.ActualHeight / 3 ? 0
                : center.Y < _container.ActualHeight * 2 / 3 ? 1 : 2;
            _position = (isLeft, row) switch
            {
                (true, 0) => PipPosition.TopLeft,
                (true, 1) => PipPosition.MiddleLeft,
                (true, _) => PipPosition.BottomLeft,
                (false, 0) => PipPosition.TopRight,
                (false, 1) => PipPosition.MiddleRight,
                (false, _) => PipPosition.BottomRight,
            };
            ApplyPosition();
            // Stored by name; the constructor parses it back on the next start.
            Properties.Settings.Default.PipPosition = _position.ToString();
            Properties.Settings.Default.Save();
        }
    }
}
