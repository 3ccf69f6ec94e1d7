/*
 * Keeps values as strings in a dictionary. The constructor loads it from the JSON file if that
 * file exists, and Save writes the whole dictionary back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// Key and value pairs kept as text in one JSON file, read when the app starts.
    /// </summary>
    public class SaveManager {

        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public SaveManager( string path ) {
            this.path = path;
            if( File.Exists( path ) ) {
                values = JsonSerializer.Deserialize<Dictionary<string, string>>( File.ReadAllText( path ) );
            }
        }

        public T GetValue<T>( string key, T defaultValue ) {
            string value;
            if( !values.TryGetValue( key, out value ) ) {
                return defaultValue;
            }
            // Stored text is converted with the invariant culture, so a bool saved as "True" comes
            // back as true. Text that doesn't fit T throws.
            return (T)Convert.ChangeType( value, typeof( T ), CultureInfo.InvariantCulture );
        }

        public void SetValue<T>( string key, T value ) {
            values[ key ] = Convert.ToString( value, CultureInfo.InvariantCulture );
        }

        public void Save() {
            // The folder is created first so that a first save does not fail on a missing
            // directory.
            Directory.CreateDirectory( Path.GetDirectoryName( path ) );
            File.WriteAllText( path, JsonSerializer.Serialize( values ) );
        }
    }
}
