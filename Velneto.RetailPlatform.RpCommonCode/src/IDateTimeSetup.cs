namespace Velneto.RetailPlatform.RpCommonCode
{
	/// <summary>
	/// A pending local date and time, edited field by field and saved to the system clock; see
	/// DateTimeSetup.
	/// </summary>
	public interface IDateTimeSetup
	{
		System.DateTime DateTime { get; set; }
		bool ChangesMade { get; }
		void ResetDateTimeSettings();
		void SaveDateTimeSettings();
		void ChangeDay(int delta);
		void ChangeMonth(int delta);
		void ChangeYear(int delta);
		void ChangeHour(int delta);
		void ChangeMinute(int delta);
	}
}
