// Stand-in for EasyTouch (HedgehogTeam.EasyTouch): a hidden persistent MonoBehaviour turns the Input touches of
// each frame into touch start, down and up events, with one Gesture per finger for the whole touch.
using System.Collections.Generic;
using UnityEngine;

namespace HedgehogTeam.EasyTouch {

    public class Gesture {
        public Vector2 position;
        /// <summary>Seconds since the touch began.</summary>
        public float actionTime;

        public Vector3 GetTouchToWorldPoint( float z ) {
            return Camera.main.ScreenToWorldPoint( new Vector3( position.x, position.y, z ) );
        }
    }

    public class EasyTouch : MonoBehaviour {
        public delegate void TouchStartHandler( Gesture gesture );

        public delegate void TouchDownHandler( Gesture gesture );

        public delegate void TouchUpHandler( Gesture gesture );

        static EasyTouch instance;
        static TouchStartHandler touchStart;
        static TouchDownHandler touchDown;
        static TouchUpHandler touchUp;

        readonly Dictionary<int, Gesture> gestures = new Dictionary<int, Gesture>();

        public static event TouchStartHandler On_TouchStart { add { Ensure(); touchStart += value; } remove { touchStart -= value; } }
        public static event TouchDownHandler On_TouchDown { add { Ensure(); touchDown += value; } remove { touchDown -= value; } }
        public static event TouchUpHandler On_TouchUp { add { Ensure(); touchUp += value; } remove { touchUp -= value; } }

        static void Ensure() {
            if( instance == null ) {
                var go = new GameObject( "EasyTouch" );
                DontDestroyOnLoad( go );
                instance = go.AddComponent<EasyTouch>();
            }
        }

        void Update() {
            // Only Input.touches is read, so mouse clicks raise no events here, unlike EasyTouch,
            // which can simulate touches with the mouse.
            foreach( var touch in Input.touches ) {
                Gesture gesture;
                if( touch.phase == TouchPhase.Began ) {
                    gestures[ touch.fingerId ] = gesture = new Gesture { position = touch.position };
                    if( touchStart != null ) {
                        touchStart( gesture );
                    }
                    continue;
                }
                if( !gestures.TryGetValue( touch.fingerId, out gesture ) ) {
                    continue;
                }
                gesture.position = touch.position;
                gesture.actionTime += Time.unscaledDeltaTime;
                if( touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled ) {
                    gestures.Remove( touch.fingerId );
                    if( touchUp != null ) {
                        touchUp( gesture );
                    }
                }
                else if( touchDown != null ) {
                    touchDown( gesture );
                }
            }
        }
    }
}
