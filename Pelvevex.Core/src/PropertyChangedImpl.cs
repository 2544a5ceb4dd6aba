/*
 * Base class that raises INotifyPropertyChanged events for subclasses, naming the calling member
 * as the changed property when no name is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelvevex
{
	public class PropertyChangedImpl : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected PropertyChangedImpl () { }

		public void FirePropertyChanged ([CallerMemberName] string propertyName = null)
		{
		    PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
		}
	}
}
