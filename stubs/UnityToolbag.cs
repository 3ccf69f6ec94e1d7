// Stand-in for UnityToolbag's TextSource: texts come from the table in Resources/TextSource.json
// ({"language": culture name, "texts": {id: text}}); an unknown id gives the id back.
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using TMPro;
using UnityEngine;

namespace UnityToolbag {

    public class ReorderableAttribute : PropertyAttribute {
    }
}

namespace UnityToolbag.TextSource {

    public class TextSourceIdAttribute : PropertyAttribute {
    }

    public class TextSource {
        static TextSource instance;

        readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        readonly CultureInfo culture = CultureInfo.InvariantCulture;

        TextSource( TextAsset table ) {
            if( table == null ) {
                return;
            }
            using( var json = JsonDocument.Parse( table.text ) ) {
                culture = new CultureInfo( json.RootElement.GetProperty( "language" ).GetString() );
                foreach( var text in json.RootElement.GetProperty( "texts" ).EnumerateObject() ) {
                    texts[ text.Name ] = text.Value.GetString();
                }
            }
        }

        public static TextSource Instance {
            get {
                if( instance == null ) {
                    instance = new TextSource( Resources.Load<TextAsset>( "TextSource" ) );
                }
                return instance;
            }
        }

        public string GetText( string id ) {
            string text;
            return id != null && texts.TryGetValue( id, out text ) ? text : id;
        }

        /// <summary>The amount in the language's number format, then the ISO code, so no symbol glyph is needed.</summary>
        public string GetCultureFormattedPrice( decimal amount, string isoCode ) {
            return amount.ToString( "N2", culture ) + " " + isoCode;
        }
    }

    /// <summary>Sets the label beside it from its text id.</summary>
    public class TextSourceField : MonoBehaviour {
        public string textId;

        void Start() {
            TextSourceUpdate();
        }

        public void TextSourceUpdate() {
            GetComponent<TextMeshProUGUI>().text = TextSource.Instance.GetText( textId );
        }
    }
}
