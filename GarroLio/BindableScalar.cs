using System.ComponentModel;

namespace GarroLio
{
	/// <summary>
	/// This class is an encapsulation of value type T, that is
	/// bindable.  To bind to this type, use "Name.Value".  You
	/// should also never have to explicitly instantiate this type;
	/// it is done in the WinForm designer automatically when you
	/// create a databinding using "Project Properties...".
	/// </summary>
	/// <created>200xOct</created>
	public class BindableScalar<T> : INotifyPropertyChanged {
		private T value;
		public event PropertyChangedEventHandler PropertyChanged;
		
		private void NotifyPropertyChanged( string info ) {
			// With no subscribers, setting Value still stores the value and raises nothing.
			if ( this.PropertyChanged != null ) {
				this.PropertyChanged( this, new PropertyChangedEventArgs( info ) );
			}
		}	// NotifyPropertyChanged()

		/// <summary>
		/// The default constructor.
		/// </summary>
		/// <created>200xOct</created>
		public BindableScalar() {
		}	// C()

		/// <summary>
		/// Constructor passing the value.
		/// </summary>
		/// <param name="value">The initial value</param>
		/// <created>200xOct</created>
		public BindableScalar( T value ) {
			this.value = value;
		}	// C()

		/// <summary>
		/// Getter/setter for the value held in the class.
		/// </summary>
		public T Value {
			get {
				return this.value;
			}
			set {
				// The event is raised on every set, even when the new value equals the old one.
				this.value = value;
				NotifyPropertyChanged( "Value" );
			}
		}	// Value
	}	// BindableScalar
}
