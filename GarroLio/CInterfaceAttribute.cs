using System;

namespace GarroLio
{
	/// <summary>
	/// Attribute used to mark methods that will be used through
	/// COM in a C-compatible manner.
	/// </summary>
	/// <created>2005-Dec-05</created>
	/// <modified>2005-Dec-05</modified>
	[AttributeUsage(AttributeTargets.Method)]
	public class CInterfaceAttribute : Attribute {
		/// <summary>
		/// The default constructor.
		/// </summary>
		/// <created>2005-Dec-05</created>
		/// <modified>2005-Dec-05</modified>
		public CInterfaceAttribute() {
		}	// C()
	}	// CInterfaceAttribute
}
