// Stand-in for the game's Ads class: there is no ad network, so a request is logged and no ad ever loads.
using UnityEngine;

namespace Brinonor.OilHunt2 {

    public class Ads {
        public enum AdType {
            Interstitial,
            Continue
        }

        public void LoadAdSubscribe( AdType type ) {
            Debug.Log( "[Ads] " + type + " ad requested; there is no ad network, so none loads" );
        }
    }
}
