using System;

namespace GarroLio
{
	/// <summary>
	/// This class is used to contain arguments used when
	/// sending automation event notifications.
	/// </summary>
	public class AutomationEventArgs : EventArgs
	{
		#region Fields
		/// <summary>
		/// The name of the SliderController that notifies the automation event
		/// </summary>
		private string controllerName;
		/// <summary>
		/// The action that triggered the automation event
		/// e.g. MouseUp, ValueChanged, ...
		/// </summary>
		private string action;
		/// <summary>
		/// The list of arguments sent with the AutomationEvent, e.g. slider values
		/// </summary>
		private string[] args;
		#endregion

		#region Properties

		#region ControllerName
		/// <summary>
		/// The property controlling access to the <see cref="controllerName"/> field.
		/// </summary>
		public string ControllerName
		{
			get { return controllerName; }
		}
		#endregion

		#region Action
		/// <summary>
		/// The property controlling access to the <see cref="action"/> field.
		/// </summary>
		public string Action
		{
			get { return action; }
		}
		#endregion

		#region Args
		/// <summary>
		/// The property controlling access to the <see cref="args"/> field.
		/// </summary>
		public string[] Args
		{
			get { return args; }
		}
		#endregion

		#endregion

		/// <summary>
		/// Standard constructor
		/// </summary>
		/// <param name="controllerName">The name of the controller</param>
		/// <param name="action">The type of the user action</param>
		/// <param name="args">Multiple string arguments</param>
		public AutomationEventArgs(string controllerName, string action, params string[] args)
		{
			// An empty name or action is accepted.
			this.controllerName = controllerName;
			this.action = action;
			// The array is stored as given, not copied, so a caller that keeps its reference can
			// still change the arguments after the event is built.
			this.args = args;
		}
	}
}
