using System;
using System.Runtime.InteropServices;
namespace Velneto.RetailPlatform.RpCommonCode
{
	/// <summary>
	/// Holds one pending local time that is edited field by field and written to the system clock
	/// only by SaveDateTimeSettings; year is kept within 2007..2040.
	/// </summary>
	public class DateTimeSetup : IDateTimeSetup
	{
		/// <summary>
		/// True until the clock is first read or a value is set, so the getter knows whether to
		/// snapshot the system time.
		/// </summary>
		bool _needData = true;
		private System.DateTime _dateTime; 
		private bool _dirty;
		const int YearMax = 2040;
		const int YearMin = 2007;
		const int MonthMax = 12;
		const int MonthMin = 1;
		const int DayMin = 1;
		const int MinuteMax = 59;
		const int MinuteMin = 0;
		const int HourMin = 0;
		const int HourMax = 23;

		/// <summary>
		/// Field order and 16-bit width follow the Win32 SYSTEMTIME layout that SetLocalTime reads;
		/// reordering or resizing fields breaks the call.
		/// </summary>
		internal struct SystemTime 
		{
			public System.UInt16 Year;
			public System.UInt16 Month;
			public System.UInt16 DayOfWeek;
			public System.UInt16 Day;
			public System.UInt16 Hour;
			public System.UInt16 Minute;
			public System.UInt16 Second;
			public System.UInt16 Millisecond;
		}

		[DllImport("kernel32.dll")]
		private static extern int SetLocalTime(ref SystemTime st);
		
		public DateTimeSetup()
		{
			ResetDateTimeSettings();
		}

		public virtual System.DateTime DateTime
		{
			get
			{
				// Reads the current system time unless a previous access
				// or set operation has been performed.
				if (_needData)
				{
					_dateTime = System.DateTime.Now;
					// A fresh snapshot is not a change, so an immediate save writes nothing.
					_dirty    = false;
					_needData = false;

					// Work around the apparent Windows bug described in Issue #5593
					// - The APIs that set and get the system date and time seem to have a
					// minimum date of April 7, 1601 even though there is no error generated
					// when Windows (XP, 2000) itself has a default date of 1/1/1600.
					if (_dateTime.Year < YearMin)
						ChangeYear(YearMin-_dateTime.Year);
				}

				return _dateTime; 
			}
			set
			{
				// Setting an equal value leaves the dirty flag and any pending snapshot state
				// untouched.
				if (_dateTime != value)
				{
					_dateTime = value; 
					_dirty    = true;
					_needData = false;

					// Work around the apparent Windows bug described in Issue #5593
					// - The APIs that set and get the system date and time seem to have a
					// minimum date of April 7, 1601 even though there is no error generated
					// when Windows (XP, 2000) itself has a default date of 1/1/1600.
					if (_dateTime.Year < YearMin)
						ChangeYear(YearMin-_dateTime.Year);
				}
			}
		}

		#region IDateTimeSetup Members
		/// <summary>
		/// Only forces the next read to re-snapshot; the dirty flag is cleared by that read, not
		/// here.
		/// </summary>
		public virtual void ResetDateTimeSettings()
		{
			_needData = true;
		}

		public virtual bool ChangesMade
		{
			get { return _dirty; }
		}

		public virtual void SaveDateTimeSettings()
		{
			if (ChangesMade)
			{
				SystemTime newSystemTime = new SystemTime();
 
				// Seconds and milliseconds are dropped below, so a saved time always lands on a
				// whole minute.
				newSystemTime.Year = Convert.ToUInt16(_dateTime.Year);
				newSystemTime.Month = Convert.ToUInt16(_dateTime.Month);
				newSystemTime.Day = Convert.ToUInt16(_dateTime.Day);
				newSystemTime.Hour = Convert.ToUInt16(_dateTime.Hour);
				newSystemTime.Minute = Convert.ToUInt16(_dateTime.Minute);
				newSystemTime.Second = 0;
				newSystemTime.Millisecond = 0;

				SetLocalTime(ref newSystemTime);
				// Return value is not checked; the next read of DateTime reflects whatever the
				// clock actually became.
				ResetDateTimeSettings();
			}
		}
		#endregion

		#region IDateTimeSetup Members

		/// <summary>
		/// Each Change method clamps its field instead of rolling over into the next unit: day 30
		/// plus 5 in a 31-day month gives 31, not the 4th of the next month. Each one reads DateTime
		/// first, so an edit before any read or after a save starts from the clock's time.
		/// </summary>
		public virtual void ChangeDay(int delta)
		{
			_dateTime = DateTime;
			_dirty = true;
            int daysInMonth = System.DateTime.DaysInMonth(_dateTime.Year,_dateTime.Month);
            int day = _dateTime.Day+delta;
			if (day < DayMin)
				day = DayMin;
			if (day > daysInMonth)
				day = daysInMonth;
			_dateTime = new System.DateTime(_dateTime.Year,_dateTime.Month,day,_dateTime.Hour,_dateTime.Minute,0);
		}

		public virtual void ChangeMonth(int delta)
		{
			_dateTime = DateTime;
			_dirty = true;
			int month = _dateTime.Month+delta;
			if (month < MonthMin)
				month = MonthMin;
			if (month > MonthMax)
				month = MonthMax;
            // Day is clamped to the new month's length, e.g. 31 March moved back one month becomes
            // 29 February in a leap year.
            int day = _dateTime.Day;
			if (day > System.DateTime.DaysInMonth(_dateTime.Year,month))
				day = System.DateTime.DaysInMonth(_dateTime.Year,month);
			_dateTime = new System.DateTime(_dateTime.Year,month,day,_dateTime.Hour,_dateTime.Minute,0);
		}

		public virtual void ChangeYear(int delta)
		{
			_dateTime = DateTime;
			_dirty = true;
			int year = _dateTime.Year+delta;
			if (year < YearMin)
				year = YearMin;
			if (year > YearMax)
				year = YearMax;
			// Covers 29 February moving to a non-leap year, which becomes 28 February.
			int day = _dateTime.Day;
			if (day > System.DateTime.DaysInMonth(year,_dateTime.Month))
				day = System.DateTime.DaysInMonth(year,_dateTime.Month);
			_dateTime = new System.DateTime(year,_dateTime.Month,day,_dateTime.Hour,_dateTime.Minute,0);
		}

		public virtual void ChangeHour(int delta)
		{
			_dateTime = DateTime;
			_dirty = true;
			int hour = _dateTime.Hour+delta;
			if (hour < HourMin)
				hour = HourMin;
			if (hour > HourMax)
				hour = HourMax;
			_dateTime = new System.DateTime(_dateTime.Year,_dateTime.Month,_dateTime.Day,hour,_dateTime.Minute,0);
		}

		public virtual void ChangeMinute(int delta)
		{
			_dateTime = DateTime;
			_dirty = true;
			int minute = _dateTime.Minute + delta;
			if (minute < MinuteMin)
				minute = MinuteMin;
			if (minute > MinuteMax)
				minute = MinuteMax;
			_dateTime = new System.DateTime(_dateTime.Year,_dateTime.Month,_dateTime.Day,_dateTime.Hour,minute,0);
		}
		#endregion
	}
}
