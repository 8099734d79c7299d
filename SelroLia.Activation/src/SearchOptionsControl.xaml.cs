/*
 * Edits the search settings (key type, key ID and address) that are kept in the registry. The
 * settings live at four scopes: per-user and per-machine, each for the current product and for
 * shared settings. SearchOptions loads them through SearchOptionsItem.TryLoad and saves them
 * through Apply. SearchOptionsControl keeps a copy of the options as loaded and listens to all
 * four items. It recomputes HasChanges against that copy on every property change. A value
 * converter in the same file maps counts and arrays to Visibility.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using System.Globalization;
using System.Security.Principal;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Collections.ObjectModel;
using SelroLia.Activation.Properties;
using SelroLia.Activation.Utils;

namespace SelroLia.Activation
{
	/// <summary>
	/// Interaction logic for SearchOptionsControl.xaml
	/// </summary>

	public partial class SearchOptionsControl : UserControl
	{
		public SearchOptions SearchData
		{
			get { return GetValue( SearchDataProperty ) as SearchOptions; }
			set { SetValue( SearchDataProperty, value ); }
		}

		public bool IsValid
		{
			get
			{
				return ( bool )GetValue( IsValidProperty );
			}
			set
			{
				SetValue( IsValidProperty, value );
			}
		}


		public bool HasChanges
		{
			get
			{
				return ( bool )GetValue( HasChangesProperty );
			}
			set
			{
				SetValue( HasChangesProperty, value );
			}
		}

		public static readonly DependencyProperty SearchDataProperty =
			DependencyProperty.Register( "SearchData", typeof( SearchOptions ), typeof( SearchOptionsControl ), new PropertyMetadata( null, SearchDataChangedCallback ) );

		public static readonly DependencyProperty IsValidProperty =
			DependencyProperty.Register( "IsValid", typeof( bool ), typeof( SearchOptionsControl ), new PropertyMetadata( true ) );

		/// <summary>
		/// Defaults to true until SearchData is first assigned, because only the change callback
		/// recomputes it.
		/// </summary>
		public static readonly DependencyProperty HasChangesProperty =
			DependencyProperty.Register( "HasChanges", typeof( bool ), typeof( SearchOptionsControl ), new PropertyMetadata( true ) );

		/// <summary>
		/// Moves the four item subscriptions from the old options to the new ones, so edits to a
		/// detached object no longer affect this control. It then takes a copy of the new options
		/// as the baseline for HasChanges. Setting SearchData to null clears the baseline, and
		/// HasChanges becomes false.
		/// </summary>
		private static void SearchDataChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SearchOptionsControl control = d as SearchOptionsControl;
			SearchOptions oldOptions = e.OldValue as SearchOptions;
			SearchOptions newOptions = e.NewValue as SearchOptions;

			control._originalOptions = null;
			if (oldOptions != null)
			{
				oldOptions.CurrentUserForProduct.PropertyChanged -= control.OnDataPropertyChanged;
				oldOptions.LocalMachineForProduct.PropertyChanged -= control.OnDataPropertyChanged;
				oldOptions.CurrentUser.PropertyChanged -= control.OnDataPropertyChanged;
				oldOptions.LocalMachine.PropertyChanged -= control.OnDataPropertyChanged;
			}

			if (newOptions != null)
			{
				// The copy must be taken before any edit; otherwise the baseline would already
				// contain the user's changes.
				control._originalOptions = newOptions.Copy();
				newOptions.CurrentUserForProduct.PropertyChanged += control.OnDataPropertyChanged;
				newOptions.LocalMachineForProduct.PropertyChanged += control.OnDataPropertyChanged;
				newOptions.CurrentUser.PropertyChanged += control.OnDataPropertyChanged;
				newOptions.LocalMachine.PropertyChanged += control.OnDataPropertyChanged;
			}

			control.UpdateHasChanges();
		}

		private void OnDataPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			UpdateHasChanges();
		}

		public SearchOptionsControl()
		{
			InitializeComponent();
		}

		private SearchOptions _originalOptions;

		/// <summary>
		/// With no SearchData this yields false rather than comparing against a null baseline.
		/// </summary>
		private void UpdateHasChanges()
		{
			HasChanges = SearchData?.HasChangesForSave( _originalOptions ) ?? false;
		}
	}

	/// <summary>
	/// Holds one scope's settings and raises change notifications for the computed properties that
	/// depend on each field.
	/// </summary>
	public class SearchOptionsItem : SimpleNotifyPropertyChanged
	{
		private const string _regKey_KeyID = "Key ID";
		private const string _regKey_Type = "Key Type";
		private const string _regKey_Address = "Key Address";

		private long _keyID;
		private string _address;
		private SearchOptionsKeyType _keyType;

		private static string GetStringValue(SearchOptionsKeyType value)
		{
			switch (value)
			{
				case SearchOptionsKeyType.NotSet:
					return Properties.Resources.NotSet;
				case SearchOptionsKeyType.Auto:
					return Properties.Resources.Auto;
				default:
					return value.ToString();
			}
		}

		/// <summary>
		/// Shared by all instances, with one entry per enum value. Each entry is an anonymous
		/// object with Value and a display Text; NotSet and Auto use localized resource strings.
		/// </summary>
		private static ObservableCollection<Object> s_allowedKeyTypes =
			new ObservableCollection<Object>(
				from x in Enum.GetValues( typeof( SearchOptionsKeyType ) ).Cast<SearchOptionsKeyType>()
				select new { Value = x, Text = GetStringValue( x ) } );

		public ObservableCollection<Object> AllowedKeyTypes
		{
			get
			{
				return s_allowedKeyTypes;
			}
		}


		public SearchOptionsKeyType KeyType
		{
			get
			{
				return _keyType;
			}
			set
			{
				// IsHexKey depends on KeyType, so the text form of the same ID changes too. For
				// example, KeyID 255 reads "FF" for a hex type but "255" for Hasp.
				if (ChangeAndRaise( ref _keyType, value ))
				{
					NotifyPropertyChanged( "IsKeyTypeSet" );
					NotifyPropertyChanged( "IsAnySet" );

					NotifyPropertyChanged( "IsHexKey" );
					NotifyPropertyChanged( "KeyIdAsString" );
				}
			}
		}

		public bool IsHexKey
		{
			get { return KeyType != SearchOptionsKeyType.Hasp; }
		}

		public Int64 KeyID
		{
			get
			{
				return _keyID;
			}
			set
			{
				if ( ChangeAndRaise( ref _keyID, value ) )
				{
					NotifyPropertyChanged( "KeyIdAsString" );

					NotifyPropertyChanged( "IsKeySet" );
					NotifyPropertyChanged( "IsAnySet" );
				}
			}
		}

		public string KeyIdAsString
		{
			get
			{
				// A zero ID shows as an empty string, so "no key" and "0" look the same.
				return _keyID != 0 ? _keyID.ToString( IsHexKey ? "X" : "" ) : "";
			}
			set
			{
				// NOTE: Прим.ред. - срабатывает из-за особенностей применения блоков try .. catch на уровне свойств
				if (KeyIdAsString != value && value != null)
				{
					Int64 val = 0;
					// Hex input allows surrounding spaces; for example, " 1A " becomes 26. Decimal
					// input uses the Number style, so a sign and group separators are also
					// accepted.
					var style = IsHexKey ? ( NumberStyles.HexNumber | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite ) : ( NumberStyles.Number );
					// An empty string is accepted and resets KeyID to 0.
					if (value == String.Empty || Int64.TryParse( value, style, CultureInfo.InvariantCulture, out val ))
					{
						KeyID = val;
					}
					else
					{
						// Rejected text leaves KeyID unchanged, and the caller receives the
						// exception.
						throw new Exception();
					}
				}
			}
		}


		public string Address
		{
			get
			{
				return _address;
			}
			set
			{
				if ( ChangeAndRaise( ref _address, value ) )
				{
					NotifyPropertyChanged( "IsAddressSet" );
					NotifyPropertyChanged( "IsAnySet" );
				}
			}
		}

		public bool IsAddressSet
		{
			get
			{
				return !string.IsNullOrWhiteSpace( _address );
			}
		}

		public bool IsKeySet
		{
			get
			{
				return _keyID != 0;
			}
		}

		public bool IsKeyTypeSet
		{
			get
			{
				return _keyType != SearchOptionsKeyType.NotSet;
			}
		}

		public bool IsAnySet
		{
			get
			{
				return IsAddressSet || IsKeySet || IsKeyTypeSet;
			}
		}

		public SearchOptionsItem Copy()
		{
			// Goes through the property setters, so the copy raises no events anyone listens to
			// but ends up with equal field values.
			return new SearchOptionsItem() { KeyID = KeyID, KeyType = KeyType, Address = Address };
		}

		/// <summary>
		/// ReferenceEquals covers two nulls or the same instance. The casts to Object keep the null
		/// checks from calling this operator again.
		/// </summary>
		public static bool operator==(SearchOptionsItem left, SearchOptionsItem right)
		{
			if (Object.ReferenceEquals( left, right ))
			{
				return true;
			}
			if ((Object)left == null || (Object)right == null)
			{
				return false;
			}
			return left.KeyType == right.KeyType && left.Address == right.Address && left.KeyID == right.KeyID;
		}

		public static bool operator !=(SearchOptionsItem left, SearchOptionsItem right)
		{
			return !( left == right );
		}

		/// <summary>
		/// A non-item argument becomes null after the as-cast and so compares unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			SearchOptionsItem right = obj as SearchOptionsItem;
			return this == right;
		}

		public override int GetHashCode()
		{
			return ( KeyType.GetHashCode() ^ Address?.GetHashCode() ) ?? 0 ^ KeyID.GetHashCode();
		}

		/// <summary>
		/// Fills only the fields still at their empty value (NotSet, null or 0). Calling it on
		/// several keys in turn therefore keeps the first value found. It writes the fields
		/// directly, so no change notifications are raised. A null key does nothing.
		/// </summary>
		public void TryLoad(RegistryKey regKey)
		{
			if (regKey != null)
			{
				if (_keyType == SearchOptionsKeyType.NotSet)
				{
					string str = regKey.GetValue( _regKey_Type ) as string;
					if (str != null)
					{
						str = str.ToLower();
						// Matching ignores case. An empty string maps to Auto, and both "hasp" and
						// "sentinel" map to Hasp. Any other text leaves the type NotSet.
						if (str == String.Empty || str == "auto")
						{
							_keyType = SearchOptionsKeyType.Auto;
						}
						else if (str == "hasp" || str == "sentinel")
						{
							_keyType = SearchOptionsKeyType.Hasp;
						}
						else if (str == "guardant")
						{
							_keyType = SearchOptionsKeyType.Guardant;
						}
					}
				}
				if (_address == null)
				{
					_address = regKey.GetValue( _regKey_Address ) as string;
				}
				if (_keyID == 0)
				{
					try
					{
						// A missing value becomes 0. Unconvertible data is also reset to 0 instead
						// of failing the load.
						_keyID = Convert.ToInt64( regKey.GetValue( _regKey_KeyID ) ?? 0 );
					}
					catch (Exception)
					{
						_keyID = 0;
					}
				}
			}
		}

		/// <summary>
		/// Writes the reverse of TryLoad. Empty values (NotSet, blank address, zero ID) delete
		/// their registry values, and passing false means a value that is already missing does not
		/// throw. A Hasp type read as "sentinel" is written back as "hasp".
		/// </summary>
		public void Apply(RegistryKey regKey)
		{
			if (regKey != null)
			{
				if (_keyType == SearchOptionsKeyType.NotSet)
				{
					regKey.DeleteValue( _regKey_Type, false );
				}
				else if (_keyType == SearchOptionsKeyType.Auto)
				{
					regKey.SetValue( _regKey_Type, "auto" );
				}
				else if (_keyType == SearchOptionsKeyType.Hasp)
				{
					regKey.SetValue( _regKey_Type, "hasp" );
				}
				else if (_keyType == SearchOptionsKeyType.Guardant)
				{
					regKey.SetValue( _regKey_Type, "guardant" );
				}

				if (string.IsNullOrWhiteSpace( _address ))
				{
					regKey.DeleteValue( _regKey_Address, false );
				}
				else
				{
					regKey.SetValue( _regKey_Address, _address );
				}

				if ( _keyID != 0 )
				{
					// Stored as a 64-bit QWORD so that IDs beyond the 32-bit range survive.
					regKey.SetValue( _regKey_KeyID, _keyID, RegistryValueKind.QWord );
				}
				else
				{
					regKey.DeleteValue( _regKey_KeyID, false );
				}
			}
		}
	}

	public class SearchOptions
	{
		private const string sharedRegistryPath = @"SOFTWARE\IxviVel\Shared Settings";
		private const string sharedRegistryWow6432Path = @"SOFTWARE\WOW6432Node\IxviVel\Shared Settings";

		/// <summary>
		/// Checks whether the current process token is in the Administrators role. That check
		/// decides whether machine-wide settings are compared and saved.
		/// </summary>
		public SearchOptions()
		{
			IsAdminMode = ( new WindowsPrincipal( WindowsIdentity.GetCurrent() ) ).IsInRole( WindowsBuiltInRole.Administrator );

			ProductRegistryPath = InitProductRegistryPath();
		}

		//-------------------------------------------------------------------------------------------------
		// Реестр для *текущего* продукта
		//-------------------------------------------------------------------------------------------------

		private static string s_productRegistryPath;

		/// <summary>
		/// Finds the product's registry path from the install layout. The assembly's grandparent
		/// folder must be named Program or Bin64. That folder's first .exe whose name contains
		/// "cad" (case-insensitive) supplies an .ini file of the same name. Company and
		/// RegistryName are read from that file, giving
		/// SOFTWARE\&lt;Company&gt;\&lt;RegistryName&gt;. Any failure, or a missing part, caches an
		/// empty string, so IsProductSet stays false for the rest of the process.
		/// </summary>
		private static string InitProductRegistryPath()
		{
			// NOTE: Реестр будем читать только 1 раз за сессию. Так безопаснее для работы с файлами.
			if (s_productRegistryPath != null)
			{
				return s_productRegistryPath;
			}

			try
			{
				string rootPath = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
				// The first call gives the assembly's folder and the second gives its parent; for
				// example, ...\Bin64\Sub\x.dll gives ...\Bin64.
				rootPath = Path.GetDirectoryName( rootPath );

				string dirName = Path.GetFileName( rootPath );
				if (dirName == "Program" || dirName == "Bin64")
				{
					var exe = Directory.GetFiles( rootPath, "*.exe" ).
						FirstOrDefault( f => Path.GetFileNameWithoutExtension( f ).ToLower().Contains( "cad" ) );

					if (!string.IsNullOrEmpty(exe))
					{
						var ini = Path.ChangeExtension( exe, ".ini" );
						if (!string.IsNullOrEmpty(ini))
						{
							var iniFile = new IniFile( ini );
							var company = iniFile.Read( "Company", "SETTINGS", "IxviVel" );
							var regKeyProduct = iniFile.Read( "RegistryName", "SETTINGS", "" );

							if (!string.IsNullOrEmpty( company ) && !string.IsNullOrEmpty( regKeyProduct ))
							{
								var result = new StringBuilder();
								result.Append( @"SOFTWARE\" );
								result.Append( company );
								result.Append( '\\' );
								result.Append( regKeyProduct );
								return s_productRegistryPath = result.ToString();
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
			return s_productRegistryPath = string.Empty;
		}

		public string ProductRegistryPath { get; private set; }

		public string ProductName { get; private set;  }

		//-------------------------------------------------------------------------------------------------

		public bool IsProductSet
		{
			get { return !string.IsNullOrEmpty( ProductRegistryPath ); }
		}

		// Если True, компьютер запущен под администратором и менять реестр для всего компьютера разрешено
		public bool IsAdminMode { get; private set; }
		public bool IsNotAdminMode { get { return !IsAdminMode; } }

		/// <summary>
		/// True if any of the four scopes has at least one value set.
		/// </summary>
		public bool IsAnySet
		{
			get
			{
				if ( CurrentUserForProduct.IsAnySet )
				{
					return true;
				}
				if ( LocalMachineForProduct.IsAnySet )
				{
					return true;
				}
				if ( CurrentUser.IsAnySet )
				{
					return true;
				}
				return LocalMachine.IsAnySet;
			}
		}

		// Настройки для *текущего* пользователя
		public SearchOptionsItem CurrentUserForProduct { get; private set; } = new SearchOptionsItem();

		// Общие настройки для *компьютера* - только для админов
		public SearchOptionsItem LocalMachineForProduct { get; private set; } = new SearchOptionsItem();

		// Настройки для *текущего* пользователя
		public SearchOptionsItem CurrentUser { get; private set; } = new SearchOptionsItem();

		// Общие настройки для *компьютера* - только для админов
		public SearchOptionsItem LocalMachine { get; private set; } = new SearchOptionsItem();

		/// <summary>
		/// The constructor runs again for the copy, so IsAdminMode is checked afresh and
		/// ProductRegistryPath comes from the static cache.
		/// </summary>
		public SearchOptions Copy()
		{
			return new SearchOptions
			{
				ProductName = ProductName,
				CurrentUserForProduct = CurrentUserForProduct.Copy(),
				LocalMachineForProduct = LocalMachineForProduct.Copy(),
				CurrentUser = CurrentUser.Copy(),
				LocalMachine = LocalMachine.Copy()
			};
		}

		/// <summary>
		/// Reads every scope from the 64-bit registry view; machine-wide keys are read whether or
		/// not the user is an admin. Product scopes are read only when a product path is known, and
		/// the product name comes from the machine-wide product key.
		/// </summary>
		internal void Load()
		{
			using (var readKey = RegistryKey.OpenBaseKey( RegistryHive.CurrentUser, RegistryView.Registry64 ))
			{
				using (var allKey = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ))
				{
					// Считывание настроек выбранного продукта
					if (IsProductSet)
					{
						using (var productKey = readKey.OpenSubKey( ProductRegistryPath ))
						{
							CurrentUserForProduct.TryLoad( productKey );
						}

						using (var productKey = allKey.OpenSubKey( ProductRegistryPath ))
						{
							LocalMachineForProduct.TryLoad( productKey );
							ProductName = productKey?.GetValue( "SetupProductName" ) as string;
						}
					}

					// Считывание общих настроек
					using (var sharedKey = readKey.OpenSubKey( sharedRegistryPath ))
					{
						CurrentUser.TryLoad( sharedKey );
					}

					using (var sharedKey = allKey.OpenSubKey( sharedRegistryPath ))
					{
						LocalMachine.TryLoad( sharedKey );
					}

					// TryLoad keeps values already read, so the WOW6432Node copy only fills gaps
					// left by the 64-bit shared key.
					using (var wow6432Key = allKey.OpenSubKey( sharedRegistryWow6432Path ))
					{
						LocalMachine.TryLoad( wow6432Key );
						return;
					}
				}
			}
		}

		/// <summary>
		/// Compares only the scopes that Save would write. Machine-wide scopes count only in admin
		/// mode and product scopes only when a product path is known, so edits to scopes that
		/// cannot be saved do not count as changes. A null baseline counts as changed.
		/// </summary>
		internal bool HasChangesForSave(SearchOptions original)
		{
			if (original == null)
			{
				return true;
			}

			if (CurrentUser != original.CurrentUser)
			{
				return true;
			}

			if ( IsAdminMode && LocalMachine != original.LocalMachine )
			{
				return true;
			}

			if ( IsProductSet && CurrentUserForProduct != original.CurrentUserForProduct )
			{
				return true;
			}

			if ( IsAdminMode && IsProductSet && LocalMachineForProduct != original.LocalMachineForProduct )
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// CreateSubKey opens or creates each key for writing. Per-user settings are always
		/// written; machine-wide settings are written only in admin mode.
		/// </summary>
		internal void Save()
		{
			using ( var currentUser = RegistryKey.OpenBaseKey( RegistryHive.CurrentUser, RegistryView.Registry64 ) )
			{
				using ( var sharedKey = currentUser.CreateSubKey( sharedRegistryPath ) )
				{
					CurrentUser.Apply( sharedKey );

					if ( IsProductSet )
					{
						using ( var productKey = currentUser.CreateSubKey( ProductRegistryPath ) )
						{
							CurrentUserForProduct.Apply( productKey );
						}
					}
				}
			}

			if ( IsAdminMode )
			{
				using ( var allUser = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ) )
				{
					if ( IsProductSet )
					{
						using ( var productKey = allUser.CreateSubKey( ProductRegistryPath ) )
						{
							LocalMachineForProduct.Apply( productKey );
						}
					}

					using ( var sharedKey = allUser.CreateSubKey( sharedRegistryPath ) )
					{
						LocalMachine.Apply( sharedKey );
					}

					// The shared machine settings are written to both the 64-bit and the
					// WOW6432Node paths, which Load reads in that order.
					using ( var wow6432Key = allUser.CreateSubKey( sharedRegistryWow6432Path ) )
					{
						LocalMachine.Apply( wow6432Key );
					}
				}
			}
		}
	}

	/// <summary>
	/// Maps a value to Visible when it is non-empty; the Inverted parameter flips the result.
	/// </summary>
	public class CountToVisibilityConverter : IValueConverter
	{
		public enum Parameter { Normal, Inverted }
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			Parameter parameterMode;
			if (parameter == null)
			{
				parameterMode = Parameter.Normal;
			}
			else
			{
				// The parameter must be the name "Normal" or "Inverted", otherwise Enum.Parse
				// throws.
				parameterMode = (Parameter)Enum.Parse( typeof( Parameter ), parameter.ToString() );
			}

			// Null counts as empty, an int counts as empty when it is 0, and an array counts as
			// empty when it has length 0. Any other non-null object counts as non-empty. For
			// example, 0 gives Collapsed with Normal and Visible with Inverted.
			bool notEmpty = value != null;
			if (notEmpty)
			{
				if (value is int)
				{
					notEmpty = (int)value != 0;
				}
				else if (value is Array)
				{
					notEmpty = ((Array)value).Length != 0;
				}
			}

			return notEmpty == (parameterMode == Parameter.Normal) ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
