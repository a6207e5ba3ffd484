/*
 * Gives the whole plugin one static point of access to the preferences stored as
 * OneDrivePreferences.xml in the settings directory. Initialize must be called first, and the
 * output module's constructor does this. Before that, every other member throws
 * NullReferenceException.
 */
using System.IO;

namespace OneDriveForBusiness
{
    /// <summary>
    /// A static wrapper for the xml preferences file
    /// </summary>
    static class PreferencesManager
    {
        private const string XmlFileName = "OneDrivePreferences.xml";
        private static OutputUtils.PreferencesManager<Preferences> _prefManager;

        public static void Initialize(string preferencesDir)
        {
            _prefManager = new OutputUtils.PreferencesManager<Preferences>(Path.Combine(preferencesDir, XmlFileName));
        }

        public static bool Write()
        {
            return _prefManager.Write();
        }

        public static void Reset()
        {
            _prefManager.ResetPreferences();
        }

        public static Preferences Prefs
        {
            get { return _prefManager.Preferences; }
        }
    }
}
