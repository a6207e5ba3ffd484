/*
 * Keeps one settings object of type T that is loaded lazily from an XML file and saved back with
 * XmlSerializer. The first read of Preferences loads the file, or uses a fresh default T if the
 * file is missing or unreadable. Write saves whatever is held in memory, and ResetPreferences
 * replaces it with defaults and then saves.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace OutputUtils
{
    public sealed class PreferencesManager<T> : IPreferencesManager<T> where T : class, new()
    {
        private readonly string _xmlFilePath;
        private T _preferences;

        public PreferencesManager(string xmlFilePath)
        {
            _xmlFilePath = xmlFilePath;
        }

        public T Preferences
        {
            get
            {
                if (_preferences == null)
                {
                    Read();
                }
                return _preferences;
            }
        }

        private void Read()
        {
            try
            {
                if (File.Exists(_xmlFilePath))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    using (Stream s = File.Open(_xmlFilePath, FileMode.Open, FileAccess.Read))
                    {
                        _preferences = serializer.Deserialize(s) as T;
                    }
                }
                else
                {
                    _preferences = new T();
                }
            }
            catch
            {
                // Any read or parse failure is swallowed and replaced with defaults. A corrupt
                // file therefore never stops the caller, but the next Write replaces its contents.
                _preferences = new T();
            }
        }

        public bool Write()
        {
            try
            {
                //Make sure the directory exists.
                var dir = Directory.GetParent(_xmlFilePath);
                if (!dir.Exists)
                {
                    dir.Create();
                }

                using (Stream s = File.Open(_xmlFilePath, FileMode.Create, FileAccess.Write))
                {
                    // Entitize writes newlines inside values as character references, so they come
                    // back unchanged when the file is read.
                    var settings = new XmlWriterSettings
                    {
                        Indent = true,
                        NewLineHandling = NewLineHandling.Entitize
                    };

                    var serializer = new XmlSerializer(typeof(T));
                    using (var writer = XmlWriter.Create(s, settings))
                    {
                        // Writing through Preferences rather than the field means that a Write
                        // before any access first loads the existing file, so the file is
                        // rewritten rather than serialized from null.
                        serializer.Serialize(writer, Preferences);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ResetPreferences()
        {
            _preferences = new T();
            Write();
        }
    }
}
