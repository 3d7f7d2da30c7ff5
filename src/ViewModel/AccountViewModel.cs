/*
 * Wraps one UserCredential so an account list can show and edit it. The name, email and company
 * properties read and write the credential object directly, so edits land on that object itself,
 * and bindings learn of changes through PropertyChanged. IsSelected is the only state kept in this
 * wrapper. Deleting is not done here: the command hands this view model to the MainViewModel's
 * DeleteAccountCommand.
 */
namespace IxdaVan.ViewModel
{
  using System.ComponentModel;
  using System.Windows.Input;
  using IxdaVan.Annotations;
  using IxdaVan.Model;
  using IxdaVan.View;

  using GalaSoft.MvvmLight.Command;

  using Newtonsoft.Json;
  using GalaSoft.MvvmLight;
  using GalaSoft.MvvmLight.Messaging;
  using System.Windows;

  public class AccountViewModel : INotifyPropertyChanged
  {
    #region Fields
    /// <summary>
    /// The wrapped credential that every property except IsSelected reads and writes, so it must be
    /// non-null before any binding reads them.
    /// </summary>
    public UserCredential UserCredential;
    public MainViewModel MainViewModel;
    #endregion

    #region Commands
    public ICommand DeleteCommand
    { get; set; }
    #endregion

    #region Properties
    public string Name
    {
      get
      {
        // Null parts join as empty text, so with neither name set this returns a single space.
        return UserCredential.FirstName + " " + UserCredential.LastName;
      }
    }

    public string FirstName
    {
      get
      {
        return UserCredential.FirstName;
      }
      set
      {
        if ( UserCredential.FirstName != value )
        {
          UserCredential.FirstName = value;
        }
        // Raised on every set, even when the value is unchanged; Name is raised as well because it
        // is built from both name parts.
        OnPropertyChanged( "FirstName" );
        OnPropertyChanged( "Name" );
      }
    }

    public string LastName
    {
      get
      {
        return UserCredential.LastName;
      }
      set
      {
        if ( UserCredential.LastName != value )
        {
          UserCredential.LastName = value;
        }
        // As with FirstName, both notices fire whether or not the value changed.
        OnPropertyChanged( "LastName" );
        OnPropertyChanged( "Name" );
      }
    }

    public string Email
    {
      get
      {
        return UserCredential.Email;
      }
      set
      {
        if ( UserCredential.Email != value )
        {
          UserCredential.Email = value;
        }
        OnPropertyChanged( "Email" );
      }
    }

    public string Company
    {
      get
      {
        return UserCredential.Company;
      }
      set
      {
        if ( UserCredential.Company != value )
        {
          UserCredential.Company = value;
        }
        OnPropertyChanged( "Company" );
      }
    }

    private bool _isSelected;
    public bool IsSelected
    {
      get
      {
        return _isSelected;
      }
      set
      {
        _isSelected = value;
        OnPropertyChanged( "IsSelected" );
      }
    }

    #endregion

    public AccountViewModel( MainViewModel mainViewModel, UserCredential userCredential
      )
    {
      this.UserCredential = userCredential;
      MainViewModel = mainViewModel;
      DeleteCommand = new RelayCommand( Delete );
    }


    #region Events
    private void Delete()
    {
      // Does nothing if the main view model has no delete command; otherwise this wrapper, not the
      // bare credential, is the command parameter.
      if ( MainViewModel.DeleteAccountCommand != null )
        MainViewModel.DeleteAccountCommand.Execute( this );
    }

    public event PropertyChangedEventHandler PropertyChanged;
    #endregion

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged( string
      propertyName )
    {
      PropertyChangedEventHandler handler = PropertyChanged;
      if ( handler != null )
        handler( this, new PropertyChangedEventArgs( propertyName ) );
    }
  }
}
