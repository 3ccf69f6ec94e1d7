// Stand-in for TextMesh Pro (TMPro): labels hold their text; the placeholder font has printable ASCII only.
using System.Linq;
using UnityEngine;

namespace TMPro {

    public class TMP_FontAsset : ScriptableObject {
        public bool HasCharacters( string text ) {
            return text.All( c => c >= ' ' && c <= '~' );
        }
    }

    public class TextMeshProUGUI : MonoBehaviour {
        public string text = "";
        public TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
    }
}
