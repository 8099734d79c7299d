/*
 * A base for observable objects: a derived property setter passes its backing field to
 * ChangeAndRaise, which compares with the default equality comparer, writes the field and raises
 * PropertyChanged under the caller's member name only when the value differs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelroLia.Activation.Utils
{
	public class SimpleNotifyPropertyChanged : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		// Меняет значение поля и сообщает об этом, только если значение другое
		protected bool ChangeAndRaise<T>( ref T field, T value, [CallerMemberName] string propertyName = null )
		{
			if (EqualityComparer<T>.Default.Equals( field, value ))
			{
				return false;
			}
			field = value;
			NotifyPropertyChanged( propertyName );
			return true;
		}

		protected void NotifyPropertyChanged( string propertyName )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
		}
	}
}
