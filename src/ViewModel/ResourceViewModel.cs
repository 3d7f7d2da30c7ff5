/*
 * Wraps one Resource, which can be video, audio or another type, for lists and for the player. The
 * constructor subscribes to the resource's download events and turns them into DownloadProgress,
 * IsDownloading and IsDownloaded changes. Downloads, favourites and file removal go through
 * SolvoMexService.Instance, which also saves the user libraries, and each of them then calls the
 * UpdateList callback so the owner can refresh. Playback goes through the MainViewModel: Play
 * makes this the selected resource, EndMedia asks for the next one, and Source resolves either a
 * local decoded file or a streaming URL. Usage events are written through EventLogger.Singleton.
 */
namespace IxdaVan.ViewModel
{
  using System;
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Net;
  using System.Windows;
  using System.Windows.Input;
  using IxdaVan.Annotations;
  using IxdaVan.Model;
  using IxdaVan.View;
  using GalaSoft.MvvmLight.Command;

  public class ResourceViewModel : INotifyPropertyChanged
  {
    #region Fields

    /// <summary>
    /// Bounds of the segment last viewed; the EndSegment setter logs them as a pair.
    /// </summary>
    private int _startSegment;
    private int _endSegment;
    /// <summary>
    /// Percentage from the latest progress event, reset to 0 after a failed download.
    /// </summary>
    private int _downloadProgress;
    private bool _isDownloading;
    /// <summary>
    /// Cached playback address; null means Source resolves it again on the next read.
    /// </summary>
    private Uri _source;

    #endregion Fields

    #region Nested Types

    public delegate void EndMediaDelegate();

    /// <summary>
    /// Signature of the owner's refresh callback stored in UpdateList.
    /// </summary>
    public delegate void UpdateListDelegate();

    #endregion Nested Types

    #region Properties

    private MainViewModel MainViewModel;

    #endregion Properties

    #region Constructors

    public ResourceViewModel(
      MainViewModel mainViewModel,
      Resource resource,
      UserCredential user,
      UpdateListDelegate updateList )
    {
      MainViewModel = mainViewModel;
      User = user;
      Resource = resource;
      // Download progress and completion arrive through these resource events and update this view
      // model's state.
      Resource.DownloadProgressChanged += DownloadProgressChanged;
      Resource.DownloadFileCompleted += DownloadFileCompleted;
      DownloadResourceCommand =
        new RelayCommand( DownloadResource );
      MarkAsFavoriteCommand =
        new RelayCommand( MarkAsFavorite );
      ShareFaceBookCommand =
        new RelayCommand( ShareToFaceBook );
      ShareTwitterCommand =
        new RelayCommand( ShareToTwitter );
      SendMailCommand = new RelayCommand( SendEmail );
      DeleteCommand = new RelayCommand( DeleteFromList );
      PlayCommand = new RelayCommand<bool>( Play );
      EndMediaCommand = new RelayCommand( EndMedia );
      UpdateList = updateList;
    }

    #endregion Constructors

    #region Methods
    private void EndMedia()
    {
      // Runs when the player reaches the end of the media; which item plays next is left to the
      // main view model.
      MainViewModel.PlayNextResource();
    }

    private void Play( bool b )
    {
      // A non-playable item shows its share link in a dialog and never becomes the selected
      // resource.
      if ( IsNotVideo )
      {
        var dlg = new NoVideoDialog( Resource.ShareUrl );
        dlg.ShowDialog();
      }
      else
      {
        MainViewModel.SelectedResource = this;
      }
    }

    private void DeleteFromList()
    {
    }

    private void SendEmail()
    {
      // A null ShareUrl makes EscapeDataString throw; that and any other failure to start the
      // handler appear in a message box.
      try
      {
        Process.Start( string.Format(
          "mailto:?subject={0}&body={1}",
          Uri.EscapeDataString( Title ),
          Uri.EscapeDataString( ShareUrl )
        ) );
      }
      catch ( Exception e )
      {
        MessageBox.Show( e.Message );
      }
    }

    private void ShareToTwitter()
    {
      try
      {
        Process.Start( string.Format(
          "https://twitter.com/intent/tweet?&url={0}",
          Uri.EscapeDataString( ShareUrl )
        ) );
      }
      catch ( Exception e )
      {
        MessageBox.Show( e.Message );
      }
    }

    private void ShareToFaceBook()
    {
      try
      {
        Process.Start( string.Format(
          "https://www.facebook.com/sharer/sharer.php?u={0}",
          Uri.EscapeDataString( ShareUrl )
        ) );
      }
      catch ( Exception e )
      {
        MessageBox.Show( e.Message );
      }
    }

    private void MarkAsFavorite()
    {
      // The log entry names the new state: turning a non-favourite on logs "favorite".
      IsFavorite = !IsFavorite;
      EventLogger.Singleton.Log(
        Resource, IsFavorite ? "favorite" : "unfavorite" );
      // Saves the user libraries, then lets the owner refresh through UpdateList if one was given.
      SolvoMexService.Instance.
        UserLibrariesSaveToFile();
      if ( UpdateList != null ) UpdateList();
    }

    private void DownloadResource()
    {
      // Acts as a toggle. A resource whose file is not present starts a new download, even when it
      // is flagged as downloaded but its header is empty or the file is gone. A present file is
      // removed instead.
      if ( !IsDownloaded )
      {
        EventLogger.Singleton.Log( Resource, "download_start" );

        // IsDownloading takes the service's return value, so a call that returns false leaves the
        // item idle and shows no progress.
        IsDownloading = SolvoMexService.Instance.
          DownloadResource( User.Email, User.Password, Resource );
      }
      else
      {
        // Setting IsDownloaded also clears the cached Source, so the next play streams instead of
        // using the deleted file.
        IsDownloaded = false;
        Resource.DeleteFile();
        SolvoMexService.Instance.
          UserLibrariesSaveToFile();
        if ( UpdateList != null ) UpdateList();
      }
    }

    private void DownloadFileCompleted( AsyncCompletedEventArgs asyncCompletedEventArgs )
    {
      // On error all three download states return to idle, so the item can be downloaded again.
      if ( asyncCompletedEventArgs.Error != null )
      {
        IsDownloaded = false;
        IsDownloading = false;
        DownloadProgress = 0;
      }
      else
      {
        IsDownloading = false;
        // IsDownloaded is set before CodeFile runs; its setter also drops the cached Source, so
        // the next read of Source resolves the local file through DecodeFile.
        IsDownloaded = true;
        Resource.CodeFile();
        SolvoMexService.Instance.
          UserLibrariesSaveToFile();
        EventLogger.Singleton.Log(
          Resource, "download_complete" );

        if ( UpdateList != null ) UpdateList();
      }
    }

    private void DownloadProgressChanged( DownloadProgressChangedEventArgs downloadProgressChangedEventArgs )
    {
      // The DownloadProgress setter skips repeats, so several events at the same percentage notify
      // bindings only once.
      DownloadProgress = downloadProgressChangedEventArgs.
        ProgressPercentage;
    }

    #endregion Methods

    #region Events
    public event PropertyChangedEventHandler PropertyChanged;
    #endregion Events

    #region Interface Implementations

    #region INotifyPropertyChanged

    protected virtual void OnPropertyChanged( string
      propertyName )
    {
      PropertyChangedEventHandler handler = PropertyChanged;
      if ( handler != null )
        handler( this, new PropertyChangedEventArgs( propertyName ) );
    }

    #endregion INotifyPropertyChanged

    #endregion Interface Implementations

    #region Commands

    /// <summary>
    /// May be null; each call site checks for null before invoking it.
    /// </summary>
    public UpdateListDelegate UpdateList { get; set; }

    public ICommand MarkAsFavoriteCommand { get; set; }

    public ICommand DownloadResourceCommand { get; set; }

    public ICommand ShareFaceBookCommand { get; set; }

    public ICommand ShareTwitterCommand { get; set; }

    public ICommand SendMailCommand { get; set; }

    public ICommand DeleteCommand { get; set; }

    public ICommand PlayCommand { get; set; }

    public ICommand EndMediaCommand { get; set; }

    #endregion Commands

    #region Properties

    public Resource Resource;

    public UserCredential User;

    public string Title
    {
      get
      {
        return Resource.Title;
      }
      set
      {
        Resource.Title = value;
        OnPropertyChanged( "Title" );
      }
    }

    public TimeSpan Position
    {
      get
      {
        return TimeSpan.FromSeconds( Resource.Position );
      }
      set
      {
        // Stored as whole seconds, so 90.7 seconds becomes 90; CurrentTime reads the same value,
        // so both are notified.
        Resource.Position = ( int )value.TotalSeconds;
        OnPropertyChanged( "Position" );
        OnPropertyChanged( "CurrentTime" );
      }
    }

    public int StartSegment
    {
      get
      {
        return _startSegment;
      }
      set
      {
        _startSegment = value;
        OnPropertyChanged( "StartSegment" );
      }
    }

    public int EndSegment
    {
      get
      {
        return _endSegment;
      }
      set
      {
        // Only a changed end point is logged, paired with whatever StartSegment already holds, so
        // StartSegment must be set first for the view_segment entry to carry the new start.
        if ( _endSegment != value )
        {
          _endSegment = value;
          OnPropertyChanged( "EndSegment" );
          EventLogger.Singleton.Log(
            Resource, "view_segment", new Model.Segment
            {
              Start = _startSegment,
              End = _endSegment
            } );
        }
      }
    }

    public string CurrentTime
    {
      get
      {
        // Formatted as hours:minutes:seconds; a Position of 125 gives "00:02:05".
        return TimeSpan.FromSeconds( Resource.Position ).
          ToString();
      }
    }

    public bool IsShared
    {
      get
      {
        return !string.
          IsNullOrEmpty( Resource.ShareUrl );
      }
    }

    public string ShareUrl
    {
      get
      {
        return Resource.ShareUrl;
      }
      set
      {
        Resource.ShareUrl = value;
        OnPropertyChanged( "ShareUrl" );
      }
    }

    public string Description
    {
      get
      {
        return Resource.Description;
      }
      set
      {
        Resource.Description = value;
        OnPropertyChanged( "Description" );
      }
    }

    public string Duration
    {
      get
      {
        // A missing duration shows as zero; otherwise the value is cast to int first, so 3725
        // seconds gives "01:02:05".
        if ( Resource.Duration != null )
          return TimeSpan.FromSeconds(
            ( int )Resource.Duration ).ToString();
        return "00:00:00";
      }
    }

    public string ThumbnailImage
    {
      // Reads ThumbnailImage but writes Thumbnail on the cover art; both directions need CoverArt
      // to be non-null.
      get { return Resource.CoverArt.ThumbnailImage; }
      set
      {
        Resource.CoverArt.Thumbnail = value;
        OnPropertyChanged( "ThumbnailImage" );
      }
    }

    public string ProductTitle
    {
      get
      {
        // Returns null for a resource with no product, and in that case the setter ignores the
        // value.
        if ( Resource.Product == null )
          return null;
        else
          return Resource.Product.Title;
      }
      set
      {
        if ( Resource.Product != null )
        {
          Resource.Product.Title = value;
          OnPropertyChanged( "ProductTitle" );
        }
      }
    }

    public int DownloadProgress
    {
      get
      {
        return _downloadProgress;
      }
      set
      {
        if ( _downloadProgress != value )
        {
          _downloadProgress = value;
          OnPropertyChanged( "DownloadProgress" );
        }
      }
    }

    public bool IsDownloading
    {
      get
      {
        return _isDownloading;
      }
      set
      {
        if ( _isDownloading != value )
        {
          _isDownloading = value;
          OnPropertyChanged( "IsDownloading" );
        }
      }
    }

    public bool IsFavorite
    {
      get
      {
        return Resource.IsFavorite;
      }
      set
      {
        Resource.IsFavorite = value;
        OnPropertyChanged( "IsFavorite" );
      }
    }

    public bool IsDownloaded
    {
      get
      {
        // All three must hold: the flag, a non-empty file header and the file at FilePath on disk.
        // If any one is missing, the resource counts as not downloaded.
        return Resource.IsDownloaded &&
          !string.IsNullOrEmpty( Resource.FileHeader ) &&
          System.IO.File.Exists( Resource.FilePath );
      }
      set
      {
        Resource.IsDownloaded = value;
        // Source is resolved again on its next read: from the download, or streamed.
        _source = null;
        OnPropertyChanged( "IsDownloaded" );
      }
    }

    public bool IsPlay { get; set; }

    public bool IsNotVideo
    {
      get
      {
        // The match is exact and case-sensitive, so a null type or "Video" counts as not playable.
        // Audio counts as playable, which makes IsVideo true for audio as well.
        return Resource.Type != "video"
          && Resource.Type != "audio";
      }
    }

    public bool IsVideo
    {
      get
      {
        return !IsNotVideo;
      }
    }

    public Uri Source
    {
      get
      {
        // Resolved on first read, then cached until IsDownloaded is set: a downloaded resource
        // plays from the path DecodeFile returns, otherwise from a streaming URL requested with
        // the user's credentials.
        return _source ?? ( _source = Resource.IsDownloaded ?
          new Uri( Resource.DecodeFile() )
          : SolvoMexService.Instance.
          GetStreamingUrl(
            User.Email, User.Password, Resource ) );
      }
      set
      {
        // The assigned value is discarded and the cached Uri kept; the notice only makes the
        // player read Source again.
        OnPropertyChanged( "Source" );
      }
    }

    #endregion Properties
  }
}
