/*
 * An undo/redo history of XmpSettings held in an ArrayList, with curIdx marking the current entry.
 * Adding an entry discards everything after the cursor and makes the new entry current. The list
 * relays each added entry's change events through its own SettingsChanged event. Undo and Redo
 * move the cursor and raise a non-manual change event.
 */
using System.Collections;
using AldeFen.Processing.Settings;
using GarroLio;

namespace AldeFen.Processing.Settings
{
	/// <summary>
	/// Class used to hold the settings being defined for image processing,
	/// with ability to add settings, change current, go back (undo) anf forward (redo).
	/// </summary>
	public class XmpSettingsList : ArrayList
	{
		/// <summary>
		/// Index of the current entry. On an empty list it is 0, and reading CurrentSetting throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		protected int curIdx;

		#region Public Properties and methods

		public XmpSettings CurrentSetting
		{
			get
			{
				return this[curIdx] as XmpSettings;
			}
			set
			{
				this[curIdx] = value;
			}
		}

		#endregion

		#region Events

		public	event QuarevelEvents.SettingsChangedHandler SettingsChanged;

		protected void FireSettingsChangedEvent(bool manual)
		{
			if (SettingsChanged != null)
				SettingsChanged(manual);
		}
		protected void FireSettingsChangedEvent()
		{
			FireSettingsChangedEvent(true);
		}

		#endregion

		#region Constructors

		public XmpSettingsList()
		{
		}

		public XmpSettingsList(XmpSettings initialSettings) : this()
		{
			this.Add(initialSettings);
		}

		#endregion

		#region Adding Settings
		public int Add(XmpSettings setting)
		{
			// Any redo entries are dropped first. With Count 5 and curIdx 2, entries 3 and 4 are
			// removed. After the append, Count is 4 and curIdx is 3.
			if (curIdx < this.Count-1)
			{
				this.RemoveRange(curIdx + 1, (this.Count - curIdx)-1);
			}

			int retVal;
			retVal = base.Add(setting);
			curIdx = this.Count-1;
			// Only entries added through this method are subscribed, so their edits reach this
			// list's listeners.
			CurrentSetting.SettingsChanged += new QuarevelEvents.SettingsChangedHandler(CurrentSettingSettingsChanged);
			return retVal;
		}

		#endregion

		#region Obtaining Settings

		public bool CanUndo {
			get {
				return curIdx > 0;
			}
		}

		public bool CanRedo
		{
			get {
				return curIdx < (Count-1) && Count > 0;
			}
		}

		/// <summary>
		/// Setting -1 ( Undo )
		/// </summary>
		public XmpSettings Undo()
		{
			if (CanUndo)
				curIdx--;
			// The event fires even when the cursor did not move. The same happens in Redo.
			FireSettingsChangedEvent(false);
			return this.CurrentSetting;
			}

		/// <summary>
		/// Setting with +1 ( Redo )
		/// </summary>
		public XmpSettings Redo()
		{
			if (CanRedo)
				curIdx++;
			FireSettingsChangedEvent(false);
			return this.CurrentSetting;
		}

		#endregion

		#region Setting new setting values

		public XmpSettings LoadSettings(string xmpFileName)
		{
			// The current entry is copied and the file is loaded into the copy, so the previous
			// entry stays available to Undo. SetDefault and SetSticky follow the same pattern.
			XmpSettings xs = CurrentSetting.GetCopy();
			xs.LoadXmpParams(xmpFileName);
			Add(xs);
			FireSettingsChangedEvent(false);
			return xs;
		}

		public XmpSettings SetDefault()
		{
			XmpSettings xs = CurrentSetting.GetCopy();
			xs.SetDefault();
			Add(xs);
			return xs;
		}

		public XmpSettings SetSticky()
		{
			XmpSettings xs = CurrentSetting.GetCopy();
			xs.SetSticky();
			Add(xs);
			return xs;
		}

		#endregion

		private void CurrentSettingSettingsChanged(bool manual)
		{
			this.FireSettingsChangedEvent(manual);
		}
	}
}
