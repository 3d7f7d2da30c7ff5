/*
 * Presents one Product to the view. Title, description and share link live on the product object,
 * while SecondaryColor lives on the shared MainViewModel. The constructor wraps each of the
 * product's resources in a ResourceViewModel that uses the main view model's UpdateList as its
 * refresh callback. Selecting a resource either forwards it to the main view model for playback
 * or, for a non-playable item, opens a dialog with its share link. The three share commands build
 * a mailto, Twitter or Facebook URL from the escaped share link and open it with the system's
 * default handler.
 */
namespace IxdaVan.ViewModel
{
  using System;
  using System.Collections.ObjectModel;
  using System.ComponentModel;
  using System.Linq;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows;
  using System.Diagnostics;

  using IxdaVan.Annotations;
  using IxdaVan.Model;
  using IxdaVan.View;

  using GalaSoft.MvvmLight.Command;

  using Newtonsoft.Json;

  public class ProductViewModel : INotifyPropertyChanged
  {
    #region Fields
    public Product Product;
    public UserCredential User;
    private MainViewModel MainViewModel;
    private ObservableCollection<ResourceViewModel> _resources;
    private ResourceViewModel _selectedResource;
    #endregion

    #region Commands
    public ICommand ShareFaceBookCommand
    { get; set; }

    public ICommand ShareTwitterCommand
    { get; set; }

    public ICommand SendMailCommand
    { get; set; }
    #endregion

    #region Properties
    public string Title
    {
      get
      {
        return Product.Title;
      }
      set
      {
        // Notifies only on an actual change, unlike ShareUrl, which notifies on every set.
        if ( Product.Title != value )
        {
          Product.Title = value;
          OnPropertyChanged( "Title" );
        }
      }
    }

    public string VideoCount
    {
      get
      {
        // For 12 resources this gives " / 12 videos", and " / 0 videos" with no resource list; the
        // leading space and slash are part of the text.
        return string.Format( " / {0} videos",
          Resources == null ? 0 : Resources.Count );
      }
      // The assigned value is discarded; any set only makes bindings read the count text again.
      set
      {
        OnPropertyChanged( "VideoCount" );
      }
    }

    public string Description
    {
      get
      {
        return Product.Description;
      }
      set
      {
        if ( Product.Description != value )
        {
          Product.Description = value;
          OnPropertyChanged( "Description" );
        }
      }
    }

    /// <summary>
    /// True for any non-empty share link, computed again on each read.
    /// </summary>
    public bool IsShared
    {
      get
      {
        return !string.IsNullOrEmpty( Product.ShareUrl );
      }
    }

    public string ShareUrl
    {
      get
      {
        return Product.ShareUrl;
      }
      set
      {
        Product.ShareUrl = value;
        OnPropertyChanged( "ShareUrl");
      }
    }

    public SolidColorBrush SecondaryColor
    {
      get
      {
        // Reads and writes go to the main view model, so every view model sharing it sees the same
        // brush; only this instance raises the notice.
        return MainViewModel.SecondaryColor;
      }
      set
      {
        MainViewModel.SecondaryColor = value;
        OnPropertyChanged( "SecondaryColor" );
      }
    }
          
    public ObservableCollection<ResourceViewModel> Resources
    {
      get
      {
        return _resources;
      }
      set
      {
        _resources = value;
        OnPropertyChanged( "Resources" );
      }
    }

    public ResourceViewModel SelectedResource
    {
      get => _selectedResource;
      set
      {
        // Non-playable items open a dialog with their share link and leave the selection, here and
        // on the main view model, unchanged. Null clears the selection here only: the main view
        // model ignores it.
        if ( value != null && value.IsNotVideo )
        {
          var dlg = new NoVideoDialog( value.ShareUrl );
          dlg.ShowDialog();
        }
        else
        {
          _selectedResource = value;
          MainViewModel.SelectedResource = value;
          OnPropertyChanged( "SelectedResource" );
        }
      }
    }
    #endregion

    public ProductViewModel( MainViewModel mainViewModel,
      Product product, UserCredential userCredential )
    {
      MainViewModel = mainViewModel;
      Product = product;
      // Without a resource list, Resources stays null and VideoCount reports 0.
      if ( product.Resources != null )
        Resources = new ObservableCollection<ResourceViewModel>(
          product.Resources.Select( r => new ResourceViewModel(
            mainViewModel,
            r, userCredential,
            mainViewModel.UpdateList ) ) );
      ShareFaceBookCommand = new RelayCommand( ShareToFaceBook );
      ShareTwitterCommand = new RelayCommand( ShareToTwitter );
      SendMailCommand = new RelayCommand( SendEmail );
    }

    #region Methods
    private void SendEmail()
    {
      // Process.Start hands the URL to its default handler; any failure, including a null ShareUrl
      // rejected by EscapeDataString, is shown in a message box.
      try
      {
        // Both parts are percent-escaped, so a title "A & B" becomes subject=A%20%26%20B and
        // cannot split the query into extra parameters.
        Process.Start( string.Format(
          "mailto:?subject={0}&body={1}",
          Uri.EscapeDataString( Title ),
          Uri.EscapeDataString( ShareUrl ) ) );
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
        // Same error handling as SendEmail; the escaped share link is the only parameter.
        Process.Start( string.Format(
          "https://twitter.com/intent/tweet?&url={0}",
          Uri.EscapeDataString( ShareUrl ) ) );
      }
      catch ( Exception exception )
      {
        MessageBox.Show( exception.Message );
      }
    }

    private void ShareToFaceBook()
    {
      try
      {
        Process.Start( string.Format(
          "https://www.facebook.com/sharer/sharer.php?u={0}",
          Uri.EscapeDataString( ShareUrl ) ) );
      }
      catch ( Exception exception )
      {
        MessageBox.Show( exception.Message );
      }
    }

    #endregion

    #region Events
    public event PropertyChangedEventHandler PropertyChanged;
    #endregion

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged( string
      propertyName )
    {
      // The handler is copied to a local first, so a subscriber removed between the check and the
      // call cannot leave a null to invoke.
      PropertyChangedEventHandler handler = PropertyChanged;
      if ( handler != null )
        handler( this, new PropertyChangedEventArgs( propertyName ) );
    }
  }
}
