/*
 * Wraps a MediaElement with play and pause, a seek slider, a one-second position timer and a
 * full-screen mode, and records the whole-second points where viewing spans begin and end in
 * StartSegment and EndSegment. Code that moves the slider itself raises _isTimerChanged around the
 * write, and thumb drags raise _isDragging, so ViewSlider_ValueChanged seeks only on other slider
 * input. Entering full screen saves the window's style, state and content and puts PlayerPanel in
 * as the window content. Leaving restores them and stores the position in _seekPos, which the next
 * MediaOpened applies and clears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IxdaVan.Controls
{
    /// <summary>
    /// Interaction logic for MediaPlayer.xaml
    /// </summary>
    public partial class MediaPlayer : UserControl
    {
        /// <summary>
        /// True between the entering and leaving halves of FullScreenButton_Click; it selects the
        /// image set, lets mouse moves show the controls and makes Source changes wait.
        /// </summary>
        private bool _isFullScreen;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Set only while the slider thumb is dragged, so the timer stops pulling the thumb back to
        /// the playing position.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Raised around slider writes made by code so ViewSlider_ValueChanged does not treat them
        /// as a seek.
        /// </summary>
        private bool _isTimerChanged;
        /// <summary>
        /// Window content swapped out while in full screen and put back when leaving.
        /// </summary>
        private Object MainContent;
        /// <summary>
        /// Window state from before full screen, restored on leaving.
        /// </summary>
        private WindowState _windowState;
        /// <summary>
        /// Cache for ParentWindow, cleared after each switch because PlayerPanel moves in the
        /// visual tree.
        /// </summary>
        private Window _parentWindow;
        /// <summary>
        /// Hides the full-screen controls two seconds after the last mouse move; null when none is
        /// pending.
        /// </summary>
        private DispatcherTimer _playButtonTimer;
        /// <summary>
        /// Kept so that leaving full screen removes the same binding that entering added.
        /// </summary>
        private CommandBinding _exitFullScreenBinding;

        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(Uri), typeof(MediaPlayer), new PropertyMetadata(null, SourcePropertyChangedCallback));

        public static readonly DependencyProperty IsPlayProperty =
            DependencyProperty.Register("IsPlay", typeof(bool), typeof(View.ResourceView), new PropertyMetadata(false));

        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register("Position", typeof(TimeSpan), typeof(MediaPlayer), new PropertyMetadata(TimeSpan.Zero));

        public static readonly DependencyProperty StartSegmentProperty =
            DependencyProperty.Register("StartSegment", typeof(int), typeof(MediaPlayer), new PropertyMetadata(0));

        public static readonly DependencyProperty EndSegmentProperty =
            DependencyProperty.Register("EndSegment", typeof(int), typeof(MediaPlayer), new PropertyMetadata(0));

        public static readonly DependencyProperty ResourceNameProperty =
            DependencyProperty.Register("ResourceName", typeof(string), typeof(MediaPlayer), new PropertyMetadata(null));

        public static readonly DependencyProperty ProductNameProperty =
            DependencyProperty.Register("ProductName", typeof(string), typeof(MediaPlayer), new PropertyMetadata(null));

        public static readonly DependencyProperty EndMediaCommandProperty =
            DependencyProperty.Register("EndMediaCommand", typeof(ICommand), typeof(MediaPlayer), new PropertyMetadata(null));

        /// <summary>
        /// Loads the new Uri, starts playback at the current Position and makes that position the
        /// new StartSegment, truncated; for example a Position of 00:01:30.7 gives StartSegment 90.
        /// </summary>
        private static void SourcePropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var mediaPlayer = (MediaPlayer)dependencyObject;

            // Source changes are ignored while full screen, so the playing file stays the same
            // until full screen is left; leaving it applies the Source then bound.
            if(mediaPlayer._isFullScreen)
                return;

            // Compares object references, so a separate but equal Uri instance still reloads.
            if (dependencyPropertyChangedEventArgs.NewValue == dependencyPropertyChangedEventArgs.OldValue)
                return;

            mediaPlayer.MediaElement.Source = (Uri)dependencyPropertyChangedEventArgs.NewValue;
            mediaPlayer.MediaElement.Play();
            mediaPlayer.MediaElement.Position = mediaPlayer.Position;
            mediaPlayer.StartSegment = (int) mediaPlayer.Position.TotalSeconds;
            mediaPlayer.IsPlay = true;
            mediaPlayer.MediaElement.Volume = 1;
        }

        public Uri Source
        {
            get { return (Uri)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        /// <summary>
        /// The setter also swaps the play button image and hides the logo overlay while playing.
        /// </summary>
        public bool IsPlay
        {
            get { return (bool)GetValue(IsPlayProperty); }
            set
            {
                SetValue(IsPlayProperty, value);
                PlayButtonImage.Source = GetPlayImage(value);
                PlayerLogoButtonImage.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public TimeSpan Position
        {
            get { return (TimeSpan)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public int StartSegment
        {
            get { return (int)GetValue(StartSegmentProperty); }
            set { SetValue(StartSegmentProperty, value); }
        }

        public int EndSegment
        {
            get { return (int)GetValue(EndSegmentProperty); }
            set { SetValue(EndSegmentProperty, value); }
        }

        public string ResourceName
        {
            get { return (string)GetValue(ResourceNameProperty); }
            set { SetValue(ResourceNameProperty, value); }
        }

        public string ProductName
        {
            get { return (string)GetValue(ProductNameProperty); }
            set { SetValue(ProductNameProperty, value); }
        }

        public ICommand EndMediaCommand
        {
            get { return (ICommand)GetValue(EndMediaCommandProperty); }
            set { SetValue(EndMediaCommandProperty, value); }
        }

        /// <summary>
        /// Walks visual parents up from MediaElement to the first Window and caches it in
        /// _parentWindow.
        /// </summary>
        public Window ParentWindow
        {
            get
            {
                if (_parentWindow == null)
                {
                    DependencyObject o = VisualTreeHelper.GetParent(MediaElement);
                    while (o is Window == false)
                        o = VisualTreeHelper.GetParent(o);
                    _parentWindow = (Window)o;
                }
                return _parentWindow;
            }
        }

        /// <summary>
        /// The one-second timer is created here but started only in MediaOpened;
        /// GetScreenImage(false) also hides the full-screen-only labels and canvas.
        /// </summary>
        public MediaPlayer()
        {
            InitializeComponent();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += TimerOnTick;
            FullScreenButtonImage.Source = GetScreenImage(_isFullScreen);
        }

        /// <summary>
        /// Escape handler; it reuses the full-screen button path, which does not read its
        /// arguments.
        /// </summary>
        private void ExitFullScreen(object sender, ExecutedRoutedEventArgs e)
        {
            if (_isFullScreen)
            {
                FullScreenButton_Click(null, null);
            }
        }

        /// <summary>
        /// Picks one of four images from isPlay and _isFullScreen, so callers must update
        /// _isFullScreen first.
        /// </summary>
        public BitmapImage GetPlayImage(bool isPlay)
        {
            if (isPlay)
            {
                return new BitmapImage(new Uri(_isFullScreen ? "/SolvoMex;component/Images/PauseButtonFullScreen.png" : "/SolvoMex;component/Images/pause.png", UriKind.Relative));
            }

            return new BitmapImage(new Uri(_isFullScreen ? "/SolvoMex;component/Images/PlayButtonFullScreen.png" : "/SolvoMex;component/Images/play_button.png", UriKind.Relative));
        }

        /// <summary>
        /// Besides returning the icon, shows the product and resource names and the control canvas
        /// only in full screen.
        /// </summary>
        public BitmapImage GetScreenImage(bool isFullScreen)
        {
            ProductNameTextBlock.Visibility = ResourceNameTextBlock.Visibility = PlayerControlCanvas.Visibility = isFullScreen ? Visibility.Visible : Visibility.Collapsed;

            if (isFullScreen)
            {
                return new BitmapImage(new Uri("/SolvoMex;component/Images/ExitFullScreen.png", UriKind.Relative));
            }

            return new BitmapImage(new Uri("/SolvoMex;component/Images/fullscreeen.png", UriKind.Relative));
        }

        private void MediaElement_BufferingEnded(object sender, RoutedEventArgs e)
        {
            BusyIndicator.Visibility = Visibility.Hidden;
        }

        private void MediaElement_BufferingStarted(object sender, RoutedEventArgs e)
        {
            BusyIndicator.Visibility = Visibility.Visible;
        }

        private void MediaElement_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Records where playback ended, rewinds to zero paused without the slider reset counting
        /// as a seek, then runs EndMediaCommand with this control as parameter.
        /// </summary>
        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            EndSegment = (int) MediaElement.Position.TotalSeconds;

            _isTimerChanged = true;
            ViewSlider.Value = 0;
            _isTimerChanged = false;
            Position = MediaElement.Position = TimeSpan.Zero;
            MediaElement.Pause();
            IsPlay = false;

            if(EndMediaCommand != null)
                EndMediaCommand.Execute(this);
        }

        /// <summary>
        /// Sets the slider range in seconds; the duration text rounds up, so 125.2 s shows as
        /// 00:02:06. The flag guards against Value changing when Maximum changes.
        /// </summary>
        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (MediaElement.NaturalDuration.HasTimeSpan)
            {
                _isTimerChanged = true;
                var span = MediaElement.NaturalDuration.TimeSpan;
                ViewSlider.Maximum = span.TotalSeconds;
                ViewSlider.SmallChange = 1;
                ViewSlider.LargeChange = span.TotalSeconds;
                DurationTextBlock.Text = TimeSpan.FromSeconds((int)Math.Ceiling(span.TotalSeconds)).ToString();
                _isTimerChanged = false;
            }
            // Applies the position saved when leaving full screen.
            if (_seekPos.HasValue)
            {
                MediaElement.Position = _seekPos.Value;
                _seekPos = null;
            }
            _timer.Start();
            ProductNameTextBlock.Text = ProductName;
            ResourceNameTextBlock.Text = ResourceName;
        }

        private void ViewSlider_OnDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isDragging = true;
        }

        /// <summary>
        /// EndSegment takes the position before the jump and StartSegment the position after it;
        /// playing at 42 s and dropping the thumb at 100 gives EndSegment 42 and StartSegment 100.
        /// </summary>
        private void ViewSlider_OnDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _isDragging = false;
            EndSegment = (int)MediaElement.Position.TotalSeconds;
            Position = MediaElement.Position = TimeSpan.FromSeconds(ViewSlider.Value);
            StartSegment = (int)MediaElement.Position.TotalSeconds;
        }

        /// <summary>
        /// Handles slider moves other than drags and timer writes, such as clicks or keys, with the
        /// same segment bookkeeping as a completed drag.
        /// </summary>
        private void ViewSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isDragging && !_isTimerChanged)
            {
                EndSegment = (int)MediaElement.Position.TotalSeconds;
                Position = MediaElement.Position = TimeSpan.FromSeconds(ViewSlider.Value);
                StartSegment = (int)MediaElement.Position.TotalSeconds;
            }
        }

        /// <summary>
        /// Once a second, syncs the slider (unless dragging) and Position; the current-time text
        /// truncates, so 61.9 s shows as 00:01:01.
        /// </summary>
        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            if (!_isDragging)
            {
                _isTimerChanged = true;
                ViewSlider.Value = MediaElement.Position.TotalSeconds;
                _isTimerChanged = false;
            }
            Position = MediaElement.Position;
            CurrentTextBlock.Text = TimeSpan.FromSeconds((int)MediaElement.Position.TotalSeconds).ToString();
        }

        /// <summary>
        /// Pausing closes a segment at the current second and playing opens one there.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsPlay)
            {
                MediaElement.Pause();
                EndSegment = (int)MediaElement.Position.TotalSeconds;
            }
            else
            {
                StartSegment = (int)MediaElement.Position.TotalSeconds;
                MediaElement.Play();
            }
            IsPlay = !IsPlay;
        }

        /// <summary>
        /// Outside full screen, mouse moves do nothing; inside, each move shows the controls and
        /// replaces the hide timer, so hiding happens two seconds after the last move.
        /// </summary>
        private void MediaElement_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isFullScreen)
                return;

            PlayerControlGrid.Visibility = Visibility.Visible;
            if (_playButtonTimer != null)
                _playButtonTimer.Stop();

            _playButtonTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _playButtonTimer.Tick += (a, y) =>
                                         {
                                             _playButtonTimer.Stop();
                                             PlayerControlGrid.Visibility = Visibility.Collapsed;
                                             _playButtonTimer = null;
                                         };
            _playButtonTimer.Start();
        }

        /// <summary>
        /// Position carried across leaving full screen; null when no seek is pending.
        /// </summary>
        private TimeSpan? _seekPos = null;

        private void MediaElement_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Toggles full screen; each branch ends by clearing the cached parent window, and the
        /// images are refreshed after _isFullScreen has its new value.
        /// </summary>
        private void FullScreenButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_isFullScreen)
            {
                _isFullScreen = true;
                ParentWindow.WindowStyle = WindowStyle.None;
                _windowState = ParentWindow.WindowState;
                ParentWindow.WindowState = WindowState.Maximized;

                // Uses the field directly because the ParentWindow calls above have just filled
                // the cache.
                MainContent = _parentWindow.Content;
                // The panel leaves its container first: an element can have only one parent.
                PlayerContainer.Children.Remove(PlayerPanel);
                ParentWindow.Content = PlayerPanel;

                // In full screen the controls sit in row 0 and stay hidden until a mouse move.
                Grid.SetRow(PlayerControlGrid, 0);
                PlayerControlGrid.Visibility = Visibility.Collapsed;

                // Escape leaves full screen through ExitFullScreen; leaving removes this binding.
                var command = new RoutedCommand();
                command.InputGestures.Add(new KeyGesture(Key.Escape, ModifierKeys.None));
                ParentWindow.CommandBindings.Add(_exitFullScreenBinding = new CommandBinding(command, ExitFullScreen));
                // The cached window is dropped because the tree under it has just changed.
                _parentWindow = null;
            }
            else if (_isFullScreen)
            {
                ParentWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                ParentWindow.WindowState = _windowState;
                ParentWindow.CommandBindings.Remove(_exitFullScreenBinding);
                // Saved before the content swap; MediaOpened seeks back to it.
                _seekPos = MediaElement.Position;
                ParentWindow.Content = MainContent;

                PlayerContainer.Children.Add(PlayerPanel);
                Grid.SetRow(PlayerControlGrid, 1);

                // Stops a pending hide so it cannot collapse the controls after leaving.
                if (_playButtonTimer != null)
                    _playButtonTimer.Stop();

                PlayerControlGrid.Visibility = Visibility.Visible;
                _parentWindow = null;
                _isFullScreen = false;

                // A Source that changed in full screen is applied now, from its own Position rather
                // than the seek remembered for the old file.
                if (MediaElement.Source != Source)
                {
                    _seekPos = null;
                    SourcePropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(SourceProperty, MediaElement.Source, Source));
                }

                // Re-issues Pause when IsPlay is false, so the element matches that state after
                // the move.
                if(!IsPlay)
                    MediaElement.Pause();
            }
            FullScreenButtonImage.Source = GetScreenImage(_isFullScreen);
            PlayButtonImage.Source = GetPlayImage(IsPlay);
        }

        private void UserControl_KeyUp(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// Forwards mouse moves over the logo button so the full-screen controls also appear there.
        /// </summary>
        private void PlayerLogoButton_MouseMove(object sender, MouseEventArgs e)
        {
            MediaElement_MouseMove(sender, e);
        }
    }
}
