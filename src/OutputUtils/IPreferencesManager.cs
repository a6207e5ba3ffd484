/*
 * Declares a contract for holding, writing and resetting a preferences object of type T.
 */
using System.Xml.Serialization;

namespace OutputUtils
{
	/// <summary>
	/// Because T is covariant, a manager of a derived preferences type can be used as a manager of
	/// its base type.
	/// </summary>
	public interface IPreferencesManager<out T> where T : class, new()
	{
		T Preferences { get; }
		bool Write();
		void ResetPreferences();
	}
}
