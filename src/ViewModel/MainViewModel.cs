/*
 * Holds the main window's state: stored accounts, the selected account's products, the playing
 * resource and the current list view, raising PropertyChanged so bindings refresh. Startup loads
 * config, shows the login dialog when no user is stored, then LoadData builds Accounts and
 * UserLibraries from disk, selects an account and refreshes user details on a background task.
 * Selecting an account points SolvoMexService at its credential, rebuilds Products, resets the
 * derived lists and applies its colours. Downloads, Favorites and SearchResult are computed on
 * every read, so their setters and UpdateList only raise notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight.Command;
using IxdaVan.Model;
using IxdaVan.Properties;
using IxdaVan.View;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.IO;

using System.Threading.Tasks;


namespace IxdaVan.ViewModel
{
	public class MainViewModel : INotifyPropertyChanged
	{

		public const string LOG_URL = "https://api.videolibrary.example/v1/log_events";
		#region Fields
		private bool _isBusy;

		private string _searchText;
		private CurrentList _currentList;
		private ResourceViewModel _selectedResource;
		private bool _isShowPlayer;
		private string _showPlayerButtonText;
		private GridLength _gridWidth;
		private AccountViewModel _selectedAccount;

		private SolidColorBrush _primaryColor;
		private SolidColorBrush _secondaryColor;

		private ObservableCollection<AccountViewModel> _accounts;
		private ObservableCollection<ProductViewModel> _products;
		private ObservableCollection<UserLibrary> _userLibraries;
		#endregion
		#region Properties

		public bool IsBusy
		{
			get { return _isBusy; }
			set
			{
				_isBusy = value;
				OnPropertyChanged("IsBusy");
			}
		}


		public string SearchText
		{
			get { return _searchText; }
			set
			{

				_searchText = value;
				OnPropertyChanged("SearchText");
			}
		}

		/// <summary>
		/// The setter raises notifications for all five IsShow flags, since each is derived from
		/// CurrentList, but not for CurrentList itself.
		/// </summary>
		public CurrentList CurrentList
		{
			get { return _currentList; }
			set
			{
				_currentList = value;
                OnPropertyChanged("IsShowAllVideo");
                OnPropertyChanged("IsShowDownload");
                OnPropertyChanged("IsShowFavorite");
                OnPropertyChanged("IsShowAccounts");
                OnPropertyChanged("IsShowSearch");
            }
		}

        /// <summary>
        /// Each IsShow flag is true only for its matching CurrentList value, so at most one of them
        /// holds at a time.
        /// </summary>
        public bool IsShowAllVideo
        {
            get
            {
                return CurrentList == CurrentList.AllVideo;
                
            }
        }
        public bool IsShowDownload
        {
            get
            {
                return CurrentList == CurrentList.Download;

            }
        }

        public bool IsShowFavorite
        {
            get
            {
                return CurrentList == CurrentList.Favorite;

            }
        }
        public bool IsShowAccounts
        {
            get
            {
                return CurrentList == CurrentList.Accounts;

            }
        }
        public bool IsShowSearch
        {
            get
            {
                return CurrentList == CurrentList.Search;
            }
        }
        /// <summary>
        /// Null values and resources without a Source are ignored. Before switching, the outgoing
        /// resource's position is saved in whole seconds as EndSegment, and that happens even when
        /// the new resource is then refused.
        /// </summary>
        public ResourceViewModel SelectedResource
        {
            get { return _selectedResource; }
            set
            {
                if (value != null && value.Source != null)
                {
                    if (_selectedResource != null)
                    {
                        _selectedResource.EndSegment = (int) _selectedResource.Position.TotalSeconds;
					}

                    // EndDate is converted through EventLogger.FromUnixTime; if it is already
                    // past, the current selection, player state and notifications stay unchanged.
                    if (EventLogger.FromUnixTime(Convert.ToInt64(value.Resource.EndDate)) < DateTime.Now )
					{
                        return;
					}
                    _selectedResource = value;
                    // Choosing a playable resource always opens the player pane.
                    IsShowPlayer = true;
                    OnPropertyChanged("SelectedResource");

                }
            }
        }
        public bool IsShowPlayer
        {
            get { return _isShowPlayer; }
            set
            {
                _isShowPlayer = value;
                // GridWidth is a star ratio, 1 when the player is shown and 99 when it is hidden.
                GridWidth = value ? new GridLength(1, GridUnitType.Star) : new GridLength(99, GridUnitType.Star);
                ShowPlayerButtonText = value ? "HIDE PLAYER >" : "< SHOW PLAYER";
                OnPropertyChanged("IsShowPlayer");
            }

        }

        public string ShowPlayerButtonText
        {
            get { return _showPlayerButtonText; }
            set
            {
                _showPlayerButtonText = value;
                OnPropertyChanged("ShowPlayerButtonText");
            }

        }
        public GridLength GridWidth
        {
            get { return _gridWidth; }
            set
            {
                _gridWidth = value;
                OnPropertyChanged("GridWidth");

            }
        }

        /// <summary>
        /// Null is ignored. The first account already flagged IsSelected is cleared before the new
        /// one is flagged; Accounts must already be set.
        /// </summary>
        public AccountViewModel SelectedAccount
        {
            get { return _selectedAccount; }
            set
            {
                if (value == null) return;
                var selected = Accounts.FirstOrDefault(a => a.IsSelected);
                if (selected != null)
                    selected.IsSelected = false;
                value.IsSelected = true;

				_selectedAccount = value;

                // The service is pointed at this credential before Products, the derived lists and
                // colours are rebuilt below.
                SolvoMexService.Instance.CurrentAccount = value.UserCredential;
				// Libraries are matched by AccountId. With no match or an empty product list,
				// Products becomes a new empty collection.
				var userLibrary = UserLibraries.FirstOrDefault(u => u.User.AccountId == value.UserCredential.AccountId);
				OnPropertyChanged("SelectedAccount");
				// Products is built from this account's stored library, and is empty when it has no
				// library or no products.
				if (userLibrary != null && userLibrary.Products.Count > 0)
				{
					Products = new ObservableCollection<ProductViewModel>(userLibrary.Products.Select(p => new ProductViewModel(this, p, value.UserCredential)));
				}
				else
				{
					Products = new ObservableCollection<ProductViewModel>();
				}

                // These setters ignore their value and only raise notifications, so bindings
                // re-read lists computed from the new Products. The field is cleared directly,
                // skipping the EndSegment save and EndDate check.
                SearchResult = null;
                Downloads = Favorites = null;
                _selectedResource = null;
                OnPropertyChanged("SelectedResource");

                ApplyColorSettings(value.UserCredential.AccountId.ToString());


            }
        }

		/// <summary>
		/// Loads this account's config by id. With no AppConfig the previous colours stay. Each
		/// string is parsed by WPF's ColorConverter, for example "#FF0000" or "Red"; an unparsable
		/// string throws FormatException.
		/// </summary>
		private void ApplyColorSettings(string accountId)
		{
			SolvoMexService.Instance.LoadConfig(accountId);
			if (SolvoMexService.Instance.AppConfig == null)
			{
				return;
			}
			var color = ColorConverter.ConvertFromString(SolvoMexService.Instance.AppConfig.DisplaySettings.PrimaryColor);
			if (color != null)
			{
				PrimaryColor= new SolidColorBrush((Color) color);
			}
			color = ColorConverter.ConvertFromString(SolvoMexService.Instance.AppConfig.DisplaySettings.SecondaryColor);
			if (color != null)
			{
				SecondaryColor = new SolidColorBrush((Color)color);
			}
		}
		public SolidColorBrush PrimaryColor
		{
			get { return _primaryColor; }
            set
            {
                _primaryColor = value;
                OnPropertyChanged("PrimaryColor");
            }
		}
		public SolidColorBrush SecondaryColor
		{
			get { return _secondaryColor; }
            set
            {
                _secondaryColor = value;
                OnPropertyChanged("SecondaryColor");
            }
		}
		

		public ObservableCollection<AccountViewModel> Accounts
		{
			get { return _accounts; }
			set
			{
				// The reference check skips the notification when the same instance is assigned
				// again.
				if (!ReferenceEquals(_accounts, value))
				{
					_accounts = value;
					OnPropertyChanged("Accounts");
				}
			}
		}
		public ICommand SelectedMenu { get; set; }

		public ObservableCollection<ProductViewModel> Products
		{
			get { return _products; }
			set
			{
				if (!ReferenceEquals(_products, value))
				{
					_products = value;
					OnPropertyChanged("Products");
				}
			}
		}

		/// <summary>
		/// Rebuilt on each read from every product's resources marked IsDownloaded, and empty when
		/// Products is null. Because each read returns a new collection, the setter stores nothing.
		/// </summary>
		public ObservableCollection<ResourceViewModel> Downloads
		{
			get {
                List<ResourceViewModel> list = new List<ResourceViewModel>();
                if(Products != null)
                {
                    foreach (var prod in Products)
                        list.AddRange(prod.Resources.Where(r => r.Resource.IsDownloaded));
                }
                return new ObservableCollection<ResourceViewModel>(list);
                
                }
			set
			{
				OnPropertyChanged("Downloads");
			}
		}

		/// <summary>
		/// Same as Downloads, filtering on IsFavorite.
		/// </summary>
		public ObservableCollection<ResourceViewModel> Favorites
		{
			get
			{
                List<ResourceViewModel> list = new List<ResourceViewModel>();

                if (Products != null)
                {
                    foreach (var prod in Products)
                        list.AddRange(prod.Resources.Where(r => r.Resource.IsFavorite));

                }
                return new ObservableCollection<ResourceViewModel>(list);
            }
			set
			{
				OnPropertyChanged("Favorites");
			}
		}
		/// <summary>
		/// Wraps the service's current results in new ResourceViewModels on each read, with no
		/// product passed. Returns null when the service has none, and needs a SelectedAccount for
		/// the credential.
		/// </summary>
		public ObservableCollection<ResourceViewModel> SearchResult
		{
			get
			{
                if (SolvoMexService.Instance.SearchResult == null)
                    return null;
				return new ObservableCollection<ResourceViewModel>(SolvoMexService.Instance.SearchResult.Select(r=> new ResourceViewModel(this, r, SelectedAccount.UserCredential, null)));
			}
			set
			{
				OnPropertyChanged("SearchResult");
			}
		}


        /// <summary>
        /// Raises notifications so the computed Favorites and Downloads lists are rebuilt on the
        /// next read.
        /// </summary>
        public void UpdateList()
        {
            OnPropertyChanged("Favorites");
            OnPropertyChanged("Downloads"); 
        }


        /// <summary>
        /// Stores a copy of the given collection, so a later reference check compares against that
        /// copy. Reassigning SelectedAccount to itself rebuilds Products from the new libraries and
        /// does nothing while none is selected.
        /// </summary>
        public ObservableCollection<UserLibrary> UserLibraries
        {
            get { return _userLibraries; }
            set
            {
                if (!ReferenceEquals(_userLibraries, value))
                {
                    _userLibraries = new ObservableCollection<UserLibrary>(value);
                    SelectedAccount = SelectedAccount;
                }
            }
        }


		#endregion

        /// <summary>
        /// Serializes the background user-detail refreshes started by LoadData so that two runs
        /// never overlap.
        /// </summary>
        public object LockedObject = new object();

		/// <summary>
		/// Both service directories are created before anything loads. Config is loaded with a null
		/// id. Without it the application shuts down. With no stored user the login dialog runs
		/// modally before LoadData, and its result is not checked. Any exception is shown in full.
		/// </summary>
		public MainViewModel()
		{
			IsShowPlayer = false;


			SelectedMenu = new RelayCommand<AccountViewModel>(SelectMenu);
			ShowPlayerCommand = new RelayCommand(ShowPlayer);
            ManageAccountCommand = new RelayCommand(ManageAccount);
            ShowAllVideoCommand = new RelayCommand(ShowAllVideo);
            ShowDownloadCommand = new RelayCommand(ShowDownload);
            ShowFavoriteCommand= new RelayCommand(ShowFavorite);
            AddAccountCommand = new RelayCommand(AddAccount);
            DeleteAccountCommand = new RelayCommand<AccountViewModel>(DeleteAccount); 
            CloseCommand = new RelayCommand(WindowsClose); 
            SearchCommand = new RelayCommand<string>(Search); 
			if (!Directory.Exists(SolvoMexService.DownloadPath))
			{
				Directory.CreateDirectory(SolvoMexService.DownloadPath);
			}
            if (!Directory.Exists(SolvoMexService.UserDataPath))
            {
                Directory.CreateDirectory(SolvoMexService.UserDataPath);
            }

			try
			{
				if (SolvoMexService.Instance.LoadConfig(null))
				{
					if (!AccountHelper.UserExists())
					{
						var login = new LoginPopupWindow();

						login.ShowDialog();
					}

					LoadData();
				}
				else
				{
					MessageBox.Show("Can't load Config.");
					Application.Current.Shutdown();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}
		}

        /// <summary>
        /// Saves the playing resource's position as EndSegment, as the SelectedResource setter does
        /// when switching.
        /// </summary>
        private void WindowsClose()
        {
            if (_selectedResource != null)
            {
                _selectedResource.EndSegment = (int)_selectedResource.Position.TotalSeconds;
            }
		}

        /// <summary>
        /// An empty query returns to the full list. Otherwise the service receives the text, and
        /// the SearchResult notification makes the list read the service's results.
        /// </summary>
        private void Search(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                CurrentList = CurrentList.AllVideo;
                return;
            }
            SolvoMexService.Instance.SearchText = s;
            CurrentList = CurrentList.Search;
            OnPropertyChanged("SearchResult");
        }

        public ICommand ShowPlayerCommand { get; set; }
        public ICommand ShowAllVideoCommand { get; set; }
        public ICommand ShowDownloadCommand { get; set; }
        public ICommand ShowFavoriteCommand { get; set; }

        public ICommand ManageAccountCommand { get; set; }
        public ICommand AddAccountCommand { get; set; }
        public ICommand DeleteAccountCommand { get; set; }
        public ICommand SearchCommand{ get; set; }
        public ICommand CloseCommand { get; set; }

		private void SelectMenu(AccountViewModel accountViewModel)
		{
			SelectedAccount = accountViewModel;
		}

		/// <summary>
		/// After confirmation the credential, list entry and stored libraries are removed. The
		/// libraries are saved to file last, whichever branch runs.
		/// </summary>
		private void DeleteAccount(AccountViewModel accountViewModel)
		{
            if (MessageBox.Show(string.Format("Are you sure you would like to delete \"{0}\"?  All videos from \"{0}\" will no longer be available.", accountViewModel.Email), "Remove Account", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				AccountHelper.DeleteCredential(accountViewModel.UserCredential);
				Accounts.Remove(accountViewModel);
				SolvoMexService.Instance.DeleteUserLibraries(accountViewModel);
				if (AccountHelper.GetLoginCredentials().Count > 0)
				{
					// If the deleted account was the selected one (compared by AccountId), the
					// first remaining account takes its place.
					if (accountViewModel.UserCredential.AccountId == SelectedAccount.UserCredential.AccountId)
						SelectedAccount = Accounts.FirstOrDefault();
				}
				else
				{
					Products.Clear();
					Downloads.Clear();
					Favorites.Clear();
					Accounts.Clear();
					// No account is left to select, so the next account added is selected.
					_selectedAccount = null;
				}
				SolvoMexService.Instance.UserLibrariesSaveToFile();
			}

		}
		/// <summary>
		/// Only a dialog that closed with true triggers a reload. Passing the current selection
		/// keeps it selected after Accounts is rebuilt. When nothing was selected, the first
		/// account is chosen.
		/// </summary>
		private void AddAccount()
		{
            var login = new LoginPopupWindow();
			var isLogin = login.ShowDialog();
			if (isLogin != null && isLogin.Value)
			{
				LoadData(SelectedAccount);
			}
		}

        /// <summary>
        /// The list views set CurrentList and then raise their list's notification so the computed
        /// collection is read fresh.
        /// </summary>
        private void ShowFavorite()
        {
            CurrentList = CurrentList.Favorite;
            OnPropertyChanged("Favorites");
        }

        private void ShowDownload()
        {

            CurrentList = CurrentList.Download;
            OnPropertyChanged("Downloads");
        }

        private void ShowAllVideo()
        {
            CurrentList = CurrentList.AllVideo;
            OnPropertyChanged("Products");
        }
		private void ManageAccount()
		{
            CurrentList= CurrentList.Accounts;
		}
        private void ShowPlayer()
        {
            IsShowPlayer = !IsShowPlayer;
        }
		#region LoadData

		/// <summary>
		/// On the UI thread it rebuilds Accounts from stored credentials, reads libraries from file
		/// and selects the first account or the one matching selectedAccount's AccountId. If that
		/// one is gone, the result is null and the setter ignores it. The task then refreshes user
		/// details; when LoadUserDetails returns true, UserLibraries is reassigned, which
		/// re-selects the account and rebuilds Products.
		/// </summary>
		private void LoadData(AccountViewModel selectedAccount =null)
		{
	        IsBusy = true;
		    Accounts = new ObservableCollection<AccountViewModel>(AccountHelper.GetLoginCredentials().Select(a => new AccountViewModel(this, a)));

			SolvoMexService.Instance.UserLibrariesLoadFromFile();
			UserLibraries = SolvoMexService.Instance.UserLibraries;
			SelectedAccount = selectedAccount == null
				? Accounts.FirstOrDefault()
				: Accounts.FirstOrDefault(a => a.UserCredential.AccountId == selectedAccount.UserCredential.AccountId);

			 
			Task.Factory.StartNew(() =>
			{
				lock (LockedObject)
				{
					try
					{
						if (SolvoMexService.Instance.LoadUserDetails())
						{
							// The update is posted to the dispatcher because UserLibraries drives
							// bound collections created on the UI thread.
							Application.Current.Dispatcher.BeginInvoke(new Action(() =>
							{
								UserLibraries = SolvoMexService.Instance.UserLibraries;
							}));

						}
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
					finally
					{
						// IsBusy is cleared on the dispatcher whether the refresh succeeded,
						// reported nothing new or threw.
						Application.Current.Dispatcher.BeginInvoke(new Action(() =>
						{
							IsBusy = false;
						}));
					}

				}
			});


		}

		#endregion
        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied first so that one removed between the null check and the call
        /// cannot cause a null reference.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Finds the product owning the selected resource by ProductId and moves to the next
        /// resource that is a video, wrapping to index 0 after the last. For example, with 4
        /// resources, 2 selected and 3 not a video, i goes 3 then 0. If the selection is not found,
        /// IndexOf gives -1 and the search starts at 0.
        /// </summary>
        public void PlayNextResource()
        {
            var prod = Products.FirstOrDefault(p => p.Product.ProductId == SelectedResource.Resource.Product.ProductId);
            if (prod == null) return;

            int n = prod.Resources.Count;
            
            int i = prod.Resources.IndexOf(SelectedResource);
            i = i < n - 1 ? i + 1 : 0;
            while (!prod.Resources[i].IsVideo)
            {
                i = i < n - 1 ? i + 1 : 0;
            }
            // The pick goes through the SelectedResource setter, so a resource without a Source or
            // with a past EndDate leaves the selection unchanged.
            SelectedResource = prod.Resources[i];

        }
    }
}
