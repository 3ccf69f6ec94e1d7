// Stand-in for Master Audio (DarkTonic.MasterAudio): there is no audio device, so every call is logged.
using UnityEngine;

namespace DarkTonic.MasterAudio {

    public static class MasterAudio {
        public static void PlaySound( string sType ) {
            Debug.Log( "[Audio] play " + sType );
        }

        public static void StopAllOfSound( string sType ) {
            Debug.Log( "[Audio] stop " + sType );
        }
    }

    /// <summary>
    /// Empty here, so marked fields show as plain text in the inspector, while Master Audio draws a
    /// list of its sound groups for them.
    /// </summary>
    public class SoundGroupAttribute : PropertyAttribute {
    }

    public class DynamicSoundGroupCreator : MonoBehaviour {
        public void CreateItems() {
            Debug.Log( "[Audio] sound groups of " + name + " created" );
        }
    }

    /// <summary>Volume fades move linearly in unscaled time.</summary>
    public class PlaylistController : MonoBehaviour {
        float fadeTarget, fadeSpeed;

        public float PlaylistVolume { get; set; }

        public void StartPlaylist( string playlistName ) {
            Debug.Log( "[Audio] playlist " + playlistName + " started on " + name );
        }

        public void FadeToVolume( float targetVolume, float fadeTime ) {
            fadeTarget = targetVolume;
            fadeSpeed = fadeTime > 0f ? Mathf.Abs( targetVolume - PlaylistVolume ) / fadeTime : float.PositiveInfinity;
        }

        void Update() {
            PlaylistVolume = Mathf.MoveTowards( PlaylistVolume, fadeTarget, fadeSpeed * Time.unscaledDeltaTime );
        }
    }
}
