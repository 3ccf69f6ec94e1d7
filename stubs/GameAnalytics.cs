// Stand-in for the GameAnalytics SDK (GameAnalyticsSDK): events are written to the log.
using UnityEngine;

namespace GameAnalyticsSDK {

    public enum GAProgressionStatus {
        Undefined,
        Start,
        Complete,
        Fail
    }

    public enum GAResourceFlowType {
        Undefined,
        Source,
        Sink
    }

    public static class GameAnalytics {
        /// <summary>
        /// Nothing is sent on, whereas the SDK queues each event for its servers.
        /// </summary>
        public static void NewDesignEvent( string eventName ) {
            Debug.Log( "[Analytics] design " + eventName );
        }

        public static void NewProgressionEvent( GAProgressionStatus progressionStatus, string progression01, string progression02 ) {
            Debug.LogFormat( "[Analytics] progression {0} {1}:{2}", progressionStatus, progression01, progression02 );
        }

        public static void NewResourceEvent( GAResourceFlowType flowType, string currency, float amount, string itemType, string itemId ) {
            Debug.LogFormat( "[Analytics] resource {0} {1} {2} {3}:{4}", flowType, currency, amount, itemType, itemId );
        }
    }
}
