// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, .Events, .UI and .EventSystems):
// a headless world of GameObjects that the host drives one 1/60 s frame at a time through Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine {

    /// <summary>The host's side of the engine: frames, scenes, reset and quit.</summary>
    public static class Engine {
        public const float FrameTime = 1f / 60f;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static string pendingScene;
        static int building;

        public static void RegisterScene( string name, Action build ) {
            scenes[ name ] = build;
        }

        /// <summary>Runs a builder the way a scene is deserialized: Awake waits until every field is set.</summary>
        public static void Build( Action build ) {
            building++;
            try {
                build();
            }
            finally {
                building--;
            }
            foreach( var go in objects.ToArray() ) {
                if( go.transform.parent == null ) {
                    AwakeTree( go );
                }
            }
        }

        /// <summary>
        /// One frame here runs Start, one physics step with the frame's delta time, Update and the
        /// coroutines; unlike Unity's player loop, no FixedUpdate, LateUpdate, OnEnable or
        /// OnDisable message is ever sent.
        /// </summary>
        public static void Frame() {
            if( pendingScene != null ) {
                LoadPendingScene();
            }
            Time.Advance();
            Input.Advance();
            foreach( var b in Behaviours() ) {
                if( !b.started && b.awoken && b.isActiveAndEnabled ) {
                    b.started = true;
                    b.Send( "Start" );
                }
            }
            Physics2D.Step();
            foreach( var b in Behaviours() ) {
                if( b.started && b.isActiveAndEnabled ) {
                    b.Send( "Update" );
                }
            }
            foreach( var c in coroutines.ToArray() ) {
                c.Tick();
            }
            coroutines.RemoveAll( c => c.done );
            foreach( var go in objects.ToArray() ) {
                go.DestroyPending();
            }
        }

        public static void Frames( int count ) {
            for( int i = 0; i < count; i++ ) {
                Frame();
            }
        }

        /// <summary>Sends OnApplicationQuit to every active behaviour, as Unity does on exit.</summary>
        public static void Quit() {
            foreach( var b in Behaviours() ) {
                if( b.isActiveAndEnabled ) {
                    b.Send( "OnApplicationQuit" );
                }
            }
        }

        /// <summary>Empties the world: every object is destroyed, time and input start again.</summary>
        public static void Reset() {
            foreach( var go in objects.ToArray() ) {
                if( go.transform.parent == null ) {
                    go.DestroyNow();
                }
            }
            objects.Clear();
            coroutines.Clear();
            pendingScene = null;
            SceneManager.active = new Scene();
            Physics2D.touching.Clear();
            Time.Reset();
            Input.Reset();
        }

        /// <summary>Runs a [ContextMenu] item of a component on the named object, as the editor does.</summary>
        public static bool RunContextMenu( string objectName, string item ) {
            var go = GameObject.Find( objectName );
            if( go == null ) {
                return false;
            }
            foreach( var c in go.GetComponents<MonoBehaviour>() ) {
                for( var t = c.GetType(); t != typeof( MonoBehaviour ); t = t.BaseType ) {
                    foreach( var m in t.GetMethods( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) ) {
                        var menu = m.GetCustomAttribute<ContextMenu>();
                        if( menu != null && menu.menuItem == item ) {
                            m.Invoke( c, null );
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        static MonoBehaviour[] Behaviours() {
            return objects.ToArray().SelectMany( go => go.components.OfType<MonoBehaviour>() ).ToArray();
        }

        internal static void AwakeTree( GameObject go ) {
            if( building > 0 || !go.activeInHierarchy ) {
                return;
            }
            foreach( var b in go.components.OfType<MonoBehaviour>().ToArray() ) {
                if( !b.awoken ) {
                    b.awoken = true;
                    b.Send( "Awake" );
                }
            }
            foreach( var child in go.transform.children.ToArray() ) {
                AwakeTree( child.gameObject );
            }
        }

        static void LoadPendingScene() {
            var name = pendingScene;
            pendingScene = null;
            Action build;
            if( !scenes.TryGetValue( name, out build ) ) {
                Debug.LogError( "Scene '" + name + "' couldn't be loaded: it is not registered" );
                return;
            }
            foreach( var go in objects.ToArray() ) {
                if( go.transform.parent == null && !go.persistent ) {
                    go.DestroyNow();
                }
            }
            SceneManager.active = new Scene { name = name };
            Build( build );
            SceneManager.RaiseLoaded();
        }
    }

    public class Object {
        string objectName;
        internal bool destroyed;

        public virtual string name {
            get { return objectName ?? GetType().Name; }
            set { objectName = value; }
        }

        public override string ToString() {
            return name + " (" + GetType().FullName + ")";
        }

        internal Object Copy() {
            return (Object)MemberwiseClone();
        }

        public override bool Equals( object other ) {
            return other is Object o ? this == o : other == null && destroyed;
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }

        public static bool operator ==( Object a, Object b ) {
            bool aNull = ReferenceEquals( a, null ) || a.destroyed;
            bool bNull = ReferenceEquals( b, null ) || b.destroyed;
            if( aNull || bNull ) {
                return aNull && bNull;
            }
            return ReferenceEquals( a, b );
        }

        public static bool operator !=( Object a, Object b ) {
            return !(a == b);
        }

        public static void Destroy( Object obj ) {
            // Only GameObjects and non-Transform components are marked. Any other Object, such as
            // a Material or ScriptableObject, is left alone here, whereas Unity destroys it.
            // Destroying a Transform is silently ignored here, where Unity logs an error.
            if( obj is GameObject go ) {
                go.pendingDestroy = true;
            }
            else if( obj is Component c && !(obj is Transform) ) {
                c.pendingDestroy = true;
            }
        }

        public static void DontDestroyOnLoad( Object target ) {
            var go = target is Component c ? c.gameObject : target as GameObject;
            go.transform.root.gameObject.persistent = true;
        }

        /// <summary>
        /// Results come from components only, so FindObjectsOfType&lt;GameObject&gt;() gives an
        /// empty array here, while Unity returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object {
            return Engine.objects.Where( go => go.activeInHierarchy ).SelectMany( go => go.components.OfType<T>() ).ToArray();
        }

        /// <summary>Copies the object's GameObject tree; fields that point inside the tree point at the copy.</summary>
        public static T Instantiate<T>( T original ) where T : Object {
            // The clone keeps the original's name here; Unity appends "(Clone)" to it.
            var source = original is Component oc ? oc.gameObject : original as GameObject;
            if( source == null ) {
                return (T)original.Copy();
            }
            var map = new Dictionary<Object, Object>();
            var root = source.CloneTree( null, map );
            foreach( var copy in map.Values ) {
                Remap( copy, map );
            }
            Engine.AwakeTree( root );
            return (T)map[ original ];
        }

        static void Remap( Object copy, Dictionary<Object, Object> map ) {
            for( var t = copy.GetType(); t != typeof( Component ) && t != typeof( Object ) && t != null; t = t.BaseType ) {
                if( t == typeof( Transform ) ) {
                    continue;
                }
                foreach( var f in t.GetFields( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) ) {
                    var value = f.GetValue( copy );
                    Object inside;
                    if( value is Object o && map.TryGetValue( o, out inside ) ) {
                        f.SetValue( copy, inside );
                    }
                    else if( value is UnityEvent e ) {
                        // The copied event keeps the original's runtime listeners. In Unity,
                        // Instantiate copies only serialized data, so listeners added through
                        // AddListener are not carried over.
                        f.SetValue( copy, e.Copy() );
                    }
                }
            }
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent, pendingDestroy;
        internal event Action destroyedEvent;
        bool active = true;

        public Transform transform { get; private set; }
        public int layer;

        public GameObject( string name, params Type[] types ) {
            this.name = name;
            var transformType = types.FirstOrDefault( t => typeof( Transform ).IsAssignableFrom( t ) ) ?? typeof( Transform );
            transform = (Transform)Attach( transformType );
            Engine.objects.Add( this );
            foreach( var t in types.Where( t => t != transformType ) ) {
                AddComponent( t );
            }
        }

        GameObject( string name, bool bare ) {
            this.name = name;
            Engine.objects.Add( this );
        }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy {
            get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only the flag and Awake are handled: no OnEnable or OnDisable is sent when the value
        /// changes, as Unity would send.
        /// </summary>
        public void SetActive( bool value ) {
            active = value;
            if( value ) {
                Engine.AwakeTree( this );
            }
        }

        Component Attach( Type type ) {
            var c = (Component)Activator.CreateInstance( type, true );
            c.gameObject = this;
            components.Add( c );
            return c;
        }

        public Component AddComponent( Type type ) {
            var c = Attach( type );
            if( c is MonoBehaviour && activeInHierarchy ) {
                Engine.AwakeTree( this );
            }
            return c;
        }

        public T AddComponent<T>() where T : Component {
            return (T)AddComponent( typeof( T ) );
        }

        public T GetComponent<T>() {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>() {
            return components.OfType<T>().ToArray();
        }

        public T GetComponentInParent<T>() {
            for( var t = transform; t != null; t = t.parent ) {
                var c = t.gameObject.GetComponent<T>();
                if( c != null ) {
                    return c;
                }
            }
            return default( T );
        }

        public static GameObject Find( string name ) {
            return Engine.objects.FirstOrDefault( go => go.name == name && go.activeInHierarchy );
        }

        internal GameObject CloneTree( Transform parent, Dictionary<Object, Object> map ) {
            var copy = new GameObject( name, true ) { layer = layer, active = active };
            map[ this ] = copy;
            foreach( var c in components ) {
                var cc = (Component)c.Copy();
                cc.gameObject = copy;
                cc.ResetCopy();
                copy.components.Add( cc );
                map[ c ] = cc;
            }
            copy.transform = (Transform)map[ transform ];
            copy.transform.SetParent( parent, false );
            foreach( var child in transform.children ) {
                child.gameObject.CloneTree( copy.transform, map );
            }
            return copy;
        }

        internal void DestroyPending() {
            if( pendingDestroy ) {
                DestroyNow();
                return;
            }
            foreach( var c in components.Where( c => c.pendingDestroy ).ToArray() ) {
                c.Kill();
                components.Remove( c );
            }
        }

        internal void DestroyNow() {
            if( destroyed ) {
                return;
            }
            foreach( var child in transform.children.ToArray() ) {
                child.gameObject.DestroyNow();
            }
            foreach( var c in components.ToArray() ) {
                c.Kill();
            }
            destroyed = true;
            transform.parent = null;
            Engine.objects.Remove( this );
            if( destroyedEvent != null ) {
                destroyedEvent();
            }
        }
    }

    public class Component : Object {
        internal bool pendingDestroy;

        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>() {
            return gameObject.GetComponentInParent<T>();
        }

        internal virtual void ResetCopy() {
        }

        internal virtual void Kill() {
            destroyed = true;
        }
    }

    public class Behaviour : Component {
        /// <summary>
        /// A plain field, so setting it sends neither OnEnable nor OnDisable, unlike Unity's
        /// enabled property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && !destroyed && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour {
        internal bool awoken, started;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public Coroutine StartCoroutine( IEnumerator routine ) {
            if( !gameObject.activeInHierarchy ) {
                Debug.LogError( "Coroutine couldn't be started because the game object '" + name + "' is inactive!" );
                return null;
            }
            var c = new Coroutine( this, routine );
            Engine.coroutines.Add( c );
            c.Run();
            return c;
        }

        internal override void ResetCopy() {
            awoken = started = false;
        }

        internal override void Kill() {
            if( awoken && !destroyed ) {
                Send( "OnDestroy" );
            }
            base.Kill();
        }

        /// <summary>Calls a message method by name, as Unity does; an exception is logged and the frame goes on.</summary>
        internal void Send( string message, params object[] args ) {
            var key = (GetType(), message);
            MethodInfo method;
            if( !messages.TryGetValue( key, out method ) ) {
                for( var t = GetType(); method == null && t != typeof( MonoBehaviour ); t = t.BaseType ) {
                    method = t.GetMethod( message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly );
                }
                messages[ key ] = method;
            }
            if( method == null ) {
                return;
            }
            try {
                method.Invoke( this, args );
            }
            catch( TargetInvocationException e ) {
                Debug.LogException( e.InnerException );
            }
        }
    }

    public class YieldInstruction {
    }

    public class WaitForSeconds : YieldInstruction {
        internal readonly float seconds;

        public WaitForSeconds( float seconds ) {
            this.seconds = seconds;
        }
    }

    /// <summary>null waits a frame, WaitForSeconds scaled time, an IEnumerator runs nested, a Coroutine is waited for.</summary>
    public sealed class Coroutine : YieldInstruction {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        float resumeTime;
        int ranFrame = -1;
        Coroutine waitFor;
        internal bool done;

        internal Coroutine( MonoBehaviour owner, IEnumerator routine ) {
            this.owner = owner;
            stack.Push( routine );
        }

        internal void Tick() {
            if( done ) {
                return;
            }
            if( owner == null || !owner.gameObject.activeInHierarchy ) {
                done = true;
                return;
            }
            // A coroutine that ran this frame, as one just started does, waits for the next.
            if( (waitFor != null && !waitFor.done) || Time.time < resumeTime || ranFrame == Time.frameCount ) {
                return;
            }
            Run();
        }

        internal void Run() {
            waitFor = null;
            ranFrame = Time.frameCount;
            while( stack.Count > 0 ) {
                var top = stack.Peek();
                bool more;
                try {
                    more = top.MoveNext();
                }
                catch( Exception e ) {
                    Debug.LogException( e );
                    done = true;
                    return;
                }
                if( !more ) {
                    stack.Pop();
                    continue;
                }
                var current = top.Current;
                if( current is WaitForSeconds wait ) {
                    resumeTime = Time.time + wait.seconds;
                    return;
                }
                if( current is IEnumerator nested ) {
                    stack.Push( nested );
                    continue;
                }
                if( current is Coroutine other && !other.done ) {
                    waitFor = other;
                    return;
                }
                // Only null waits a frame. Any other value, such as 0, falls through, and the loop
                // calls MoveNext again in the same frame, whereas Unity waits one frame for it.
                if( current == null ) {
                    return;
                }
            }
            done = true;
        }
    }

    public class Transform : Component {
        Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent {
            get { return parentTransform; }
            set { SetParent( value ); }
        }

        public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }

        public Vector3 position {
            // World position is the parent's position plus localPosition, so parent rotation and
            // scale are ignored here; Unity applies both.
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }

        public Quaternion rotation {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            // Only the z angle is kept, because Quaternion here holds nothing else.
            set { localRotation = Quaternion.Euler( 0, 0, value.eulerAngles.z - (parentTransform == null ? 0 : parentTransform.rotation.eulerAngles.z) ); }
        }

        public void SetParent( Transform newParent ) {
            SetParent( newParent, true );
        }

        public void SetParent( Transform newParent, bool worldPositionStays ) {
            var world = position;
            var worldRotation = rotation;
            if( parentTransform != null ) {
                parentTransform.children.Remove( this );
            }
            parentTransform = newParent;
            if( newParent != null ) {
                newParent.children.Add( this );
            }
            if( worldPositionStays ) {
                position = world;
                rotation = worldRotation;
            }
        }

        internal override void ResetCopy() {
            children = new List<Transform>();
            parentTransform = null;
        }
    }

    /// <summary>
    /// Has none of Unity's anchor, pivot or size members and acts as a plain Transform.
    /// </summary>
    public class RectTransform : Transform {
    }

    public struct Vector2 {
        public float x, y;

        public Vector2( float x, float y ) {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2( 0, 0 ); } }
        public static Vector2 one { get { return new Vector2( 1, 1 ); } }
        public static Vector2 up { get { return new Vector2( 0, 1 ); } }
        public static Vector2 down { get { return new Vector2( 0, -1 ); } }

        public float magnitude { get { return (float)Math.Sqrt( x * x + y * y ); } }
        public Vector2 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static Vector2 operator +( Vector2 a, Vector2 b ) { return new Vector2( a.x + b.x, a.y + b.y ); }
        public static Vector2 operator -( Vector2 a, Vector2 b ) { return new Vector2( a.x - b.x, a.y - b.y ); }
        public static Vector2 operator *( Vector2 a, float d ) { return new Vector2( a.x * d, a.y * d ); }
        public static Vector2 operator /( Vector2 a, float d ) { return new Vector2( a.x / d, a.y / d ); }
        /// <summary>
        /// Compares the components exactly, while Unity's == treats vectors within a tiny distance
        /// as equal. Input's Stationary test relies on this exact comparison.
        /// </summary>
        public static bool operator ==( Vector2 a, Vector2 b ) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=( Vector2 a, Vector2 b ) { return !(a == b); }
        public static implicit operator Vector3( Vector2 v ) { return new Vector3( v.x, v.y, 0 ); }
        public static implicit operator Vector2( Vector3 v ) { return new Vector2( v.x, v.y ); }

        public override bool Equals( object other ) { return other is Vector2 v && v == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2); }
    }

    public struct Vector3 {
        public float x, y, z;

        public Vector3( float x, float y, float z ) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3( float x, float y ) : this( x, y, 0 ) {
        }

        public static Vector3 zero { get { return new Vector3( 0, 0, 0 ); } }
        public static Vector3 one { get { return new Vector3( 1, 1, 1 ); } }
        public static Vector3 left { get { return new Vector3( -1, 0, 0 ); } }
        public static Vector3 right { get { return new Vector3( 1, 0, 0 ); } }

        public static Vector3 operator +( Vector3 a, Vector3 b ) { return new Vector3( a.x + b.x, a.y + b.y, a.z + b.z ); }
        public static Vector3 operator -( Vector3 a, Vector3 b ) { return new Vector3( a.x - b.x, a.y - b.y, a.z - b.z ); }
        public static Vector3 operator *( Vector3 a, float d ) { return new Vector3( a.x * d, a.y * d, a.z * d ); }
        /// <summary>
        /// Exact as well, unlike Unity's approximate Vector3 ==.
        /// </summary>
        public static bool operator ==( Vector3 a, Vector3 b ) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=( Vector3 a, Vector3 b ) { return !(a == b); }

        public override bool Equals( object other ) { return other is Vector3 v && v == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
    }

    /// <summary>A rotation about z only, as a 2D game uses it.</summary>
    public struct Quaternion {
        float angle;

        public static Quaternion identity { get { return new Quaternion(); } }
        public Vector3 eulerAngles { get { return new Vector3( 0, 0, angle ); } }

        /// <summary>
        /// x and y are ignored: the result is a rotation about z only, while Unity's Euler uses all
        /// three angles.
        /// </summary>
        public static Quaternion Euler( float x, float y, float z ) {
            return new Quaternion { angle = ((z % 360) + 360) % 360 };
        }

        public static Quaternion Euler( Vector3 euler ) {
            return Euler( euler.x, euler.y, euler.z );
        }

        public static Quaternion operator *( Quaternion a, Quaternion b ) {
            return Euler( 0, 0, a.angle + b.angle );
        }

        public static Vector3 operator *( Quaternion q, Vector3 v ) {
            float r = q.angle * Mathf.Deg2Rad;
            float cos = (float)Math.Cos( r ), sin = (float)Math.Sin( r );
            return new Vector3( v.x * cos - v.y * sin, v.x * sin + v.y * cos, v.z );
        }
    }

    public static class Mathf {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Infinity = float.PositiveInfinity;

        public static float Abs( float f ) { return Math.Abs( f ); }
        public static float Sign( float f ) { return f >= 0f ? 1f : -1f; }
        public static float Min( float a, float b ) { return a < b ? a : b; }
        public static float Max( float a, float b ) { return a > b ? a : b; }
        public static int Max( int a, int b ) { return a > b ? a : b; }
        public static float Clamp( float value, float min, float max ) { return value < min ? min : value > max ? max : value; }
        public static int Clamp( int value, int min, int max ) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01( float value ) { return Clamp( value, 0f, 1f ); }
        public static float Lerp( float a, float b, float t ) { return a + (b - a) * Clamp01( t ); }
        public static int CeilToInt( float f ) { return (int)Math.Ceiling( f ); }

        public static float MoveTowards( float current, float target, float maxDelta ) {
            return Abs( target - current ) <= maxDelta ? target : current + Sign( target - current ) * maxDelta;
        }

        /// <summary>A critically damped spring towards target, limited to maxSpeed.</summary>
        public static float SmoothDamp( float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed ) {
            float deltaTime = Time.deltaTime;
            if( deltaTime <= 0f ) {
                return current;
            }
            smoothTime = Max( 0.0001f, smoothTime );
            float omega = 2f / smoothTime;
            float x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float maxChange = maxSpeed * smoothTime;
            float change = Clamp( current - target, -maxChange, maxChange );
            float goal = target;
            target = current - change;
            float temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if( (goal - current > 0f) == (output > goal) ) {
                output = goal;
                currentVelocity = 0f;
            }
            return output;
        }
    }

    public static class Random {
        static readonly System.Random random = new System.Random();

        public static float Range( float min, float max ) {
            return min + (float)random.NextDouble() * (max - min);
        }
    }

    public struct Bounds {
        public Vector3 center, size;

        public Bounds( Vector3 center, Vector3 size ) {
            this.center = center;
            this.size = size;
        }

        public Vector3 extents { get { return size * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        /// <summary>
        /// Uses strict comparisons and no z test, so boxes that only touch don't intersect here.
        /// Unity's Bounds.Intersects counts touching faces and checks z too.
        /// </summary>
        public bool Intersects( Bounds other ) {
            return min.x < other.max.x && max.x > other.min.x && min.y < other.max.y && max.y > other.min.y;
        }
    }

    [Serializable]
    public struct Color {
        public float r, g, b, a;

        public Color( float r, float g, float b, float a ) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color( 1, 1, 1, 1 ); } }
    }

    public static class Time {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get { return Engine.FrameTime; } }
        public static float timeScale = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance() {
            // deltaTime is always the fixed 1/60 s scaled by timeScale, never measured wall time
            // as in Unity.
            deltaTime = Engine.FrameTime * timeScale;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset() {
            time = deltaTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public enum KeyCode {
        None,
        DownArrow,
        RightArrow,
        LeftArrow
    }

    public enum TouchPhase {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    public struct Touch {
        public int fingerId;
        public Vector2 position;
        public TouchPhase phase;
        public float pressure;
        public float maximumPossiblePressure;
    }

    /// <summary>The host holds keys and touches; each frame turns them into Unity's per-frame state.</summary>
    public static class Input {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static HashSet<KeyCode> current = new HashSet<KeyCode>(), previous = new HashSet<KeyCode>();
        static readonly Dictionary<int, Vector2> heldTouches = new Dictionary<int, Vector2>();
        static readonly Dictionary<int, Vector2> lastTouches = new Dictionary<int, Vector2>();
        static Touch[] frameTouches = new Touch[ 0 ];

        public static bool touchPressureSupported { get { return false; } }
        public static Touch[] touches { get { return frameTouches.ToArray(); } }

        public static bool GetKey( KeyCode key ) { return current.Contains( key ); }
        public static bool GetKeyDown( KeyCode key ) { return current.Contains( key ) && !previous.Contains( key ); }
        public static bool GetKeyUp( KeyCode key ) { return !current.Contains( key ) && previous.Contains( key ); }
        public static Touch GetTouch( int index ) { return frameTouches[ index ]; }

        public static void SetKey( KeyCode key, bool down ) {
            if( down ) {
                held.Add( key );
            }
            else {
                held.Remove( key );
            }
        }

        /// <summary>Holds finger fingerId at a screen pixel, origin bottom left.</summary>
        public static void SetTouch( int fingerId, Vector2 position ) {
            heldTouches[ fingerId ] = position;
        }

        public static void ReleaseTouch( int fingerId ) {
            heldTouches.Remove( fingerId );
        }

        internal static void Advance() {
            previous = current;
            current = new HashSet<KeyCode>( held );
            var list = new List<Touch>();
            foreach( var pair in heldTouches ) {
                Vector2 last;
                var phase = !lastTouches.TryGetValue( pair.Key, out last ) ? TouchPhase.Began
                    : last == pair.Value ? TouchPhase.Stationary : TouchPhase.Moved;
                list.Add( new Touch { fingerId = pair.Key, position = pair.Value, phase = phase } );
            }
            foreach( var pair in lastTouches.Where( p => !heldTouches.ContainsKey( p.Key ) ) ) {
                list.Add( new Touch { fingerId = pair.Key, position = pair.Value, phase = TouchPhase.Ended } );
            }
            lastTouches.Clear();
            foreach( var pair in heldTouches ) {
                lastTouches[ pair.Key ] = pair.Value;
            }
            frameTouches = list.ToArray();
        }

        internal static void Reset() {
            held.Clear();
            current.Clear();
            previous.Clear();
            heldTouches.Clear();
            lastTouches.Clear();
            frameTouches = new Touch[ 0 ];
        }
    }

    public static class Screen {
        /// <summary>
        /// Fixed at 1280 by 720 here, whatever the display; Unity reports the real window size.
        /// </summary>
        public static int width { get { return 1280; } }
        public static int height { get { return 720; } }
    }

    /// <summary>An orthographic camera; main is the first active one.</summary>
    public class Camera : Behaviour {
        public float orthographicSize = 5f;

        /// <summary>
        /// There is no "MainCamera" tag check: the first enabled camera on an active object wins,
        /// where Unity requires that tag.
        /// </summary>
        public static Camera main { get { return FindObjectsOfType<Camera>().FirstOrDefault( c => c.enabled ); } }

        float HalfWidth { get { return orthographicSize * Screen.width / Screen.height; } }

        /// <summary>
        /// The camera's rotation is ignored and the projection is always orthographic.
        /// </summary>
        public Vector3 WorldToViewportPoint( Vector3 p ) {
            var c = transform.position;
            return new Vector3( (p.x - c.x) / (2 * HalfWidth) + 0.5f, (p.y - c.y) / (2 * orthographicSize) + 0.5f, p.z - c.z );
        }

        public Vector3 ViewportToWorldPoint( Vector3 v ) {
            var c = transform.position;
            return new Vector3( c.x + (v.x - 0.5f) * 2 * HalfWidth, c.y + (v.y - 0.5f) * 2 * orthographicSize, c.z + v.z );
        }

        public Vector3 WorldToScreenPoint( Vector3 p ) {
            var v = WorldToViewportPoint( p );
            return new Vector3( v.x * Screen.width, v.y * Screen.height, v.z );
        }

        public Vector3 ScreenToWorldPoint( Vector3 s ) {
            return ViewportToWorldPoint( new Vector3( s.x / Screen.width, s.y / Screen.height, s.z ) );
        }
    }

    public enum LogType {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug {
        public static void Log( object message ) { Write( LogType.Log, message ); }
        public static void LogFormat( string format, params object[] args ) { Write( LogType.Log, string.Format( format, args ) ); }
        public static void LogError( object message ) { Write( LogType.Error, message ); }
        public static void LogException( Exception exception ) { Write( LogType.Exception, exception ); }

        static void Write( LogType type, object message ) {
            var text = message == null ? "Null" : message.ToString();
            Console.WriteLine( type == LogType.Log ? text : type + ": " + text );
            Application.RaiseLog( text, type );
        }
    }

    public static class Application {
        public delegate void LogCallback( string condition, string stackTrace, LogType type );

        public static event LogCallback logMessageReceived;

        public static string persistentDataPath {
            // Read from the PERSISTENT_DATA_PATH environment variable, otherwise "persistent"
            // under the working directory, unlike Unity's per-user platform folder.
            get { return Path.GetFullPath( Environment.GetEnvironmentVariable( "PERSISTENT_DATA_PATH" ) ?? "persistent" ); }
        }

        internal static void RaiseLog( string text, LogType type ) {
            if( logMessageReceived != null ) {
                // The stack trace argument is always an empty string here, where Unity passes the
                // trace. For an exception, the condition text is the exception's full ToString
                // output.
                logMessageReceived( text, "", type );
            }
        }
    }

    public class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject {
            // No Awake or OnEnable is sent to the new instance here, while Unity sends both.
            return (T)Activator.CreateInstance( typeof( T ), true );
        }
    }

    public class TextAsset : Object {
        public string text { get; private set; }

        public TextAsset( string text ) {
            this.text = text;
        }
    }

    /// <summary>Assets come from Resources/&lt;path&gt; beside the program: ScriptableObjects as JSON, TextAssets as text.</summary>
    public static class Resources {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>( string path ) where T : Object {
            return (T)Load( path, typeof( T ) );
        }

        public static Object Load( string path, Type type ) {
            var key = type.FullName + ":" + path;
            Object asset;
            if( loaded.TryGetValue( key, out asset ) ) {
                return asset;
            }
            var full = Path.Combine( AppContext.BaseDirectory, "Resources", path );
            var dir = Path.GetDirectoryName( full );
            var file = Directory.Exists( dir ) ? Directory.GetFiles( dir, Path.GetFileName( full ) + ".*" ).FirstOrDefault() : null;
            if( file == null ) {
                return null;
            }
            if( type == typeof( TextAsset ) ) {
                asset = new TextAsset( File.ReadAllText( file ) );
            }
            else {
                using( var json = JsonDocument.Parse( File.ReadAllText( file ) ) ) {
                    // Assets built from JSON get no Awake or OnEnable here either.
                    asset = (Object)SerializedData.Read( json.RootElement, type );
                }
            }
            asset.name = Path.GetFileName( path );
            loaded[ key ] = asset;
            return asset;
        }
    }

    /// <summary>
    /// Fills objects as Unity's serializer does: public and [SerializeField] fields, nested types inline;
    /// a string in place of an asset is its path under Resources.
    /// </summary>
    static class SerializedData {
        internal static object Read( JsonElement e, Type t ) {
            // Fields of Component or GameObject type always come back null, so a ScriptableObject
            // can't reference a prefab here as it can in Unity.
            if( e.ValueKind == JsonValueKind.Null || typeof( Component ).IsAssignableFrom( t ) || t == typeof( GameObject ) ) {
                return null;
            }
            if( t == typeof( string ) ) {
                return e.GetString();
            }
            if( e.ValueKind == JsonValueKind.String && typeof( Object ).IsAssignableFrom( t ) ) {
                return Resources.Load( e.GetString(), t );
            }
            if( t == typeof( bool ) ) {
                return e.GetBoolean();
            }
            if( t.IsEnum ) {
                return e.ValueKind == JsonValueKind.String ? Enum.Parse( t, e.GetString() ) : Enum.ToObject( t, e.GetInt32() );
            }
            if( t.IsPrimitive || t == typeof( decimal ) ) {
                return Convert.ChangeType( e.GetDouble(), t, System.Globalization.CultureInfo.InvariantCulture );
            }
            if( t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof( List<> )) ) {
                var itemType = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[ 0 ];
                var items = e.EnumerateArray().Select( item => Read( item, itemType ) ).ToArray();
                if( t.IsArray ) {
                    var array = Array.CreateInstance( itemType, items.Length );
                    Array.Copy( items, array, items.Length );
                    return array;
                }
                var list = (IList)Activator.CreateInstance( t );
                foreach( var item in items ) {
                    list.Add( item );
                }
                return list;
            }
            var obj = Activator.CreateInstance( t, true );
            for( var type = t; type != null && type != typeof( Object ); type = type.BaseType ) {
                foreach( var f in type.GetFields( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) ) {
                    JsonElement value;
                    if( (f.IsPublic || f.IsDefined( typeof( SerializeField ) )) && !f.IsDefined( typeof( NonSerializedAttribute ) ) && e.TryGetProperty( f.Name, out value ) ) {
                        f.SetValue( obj, Read( value, f.FieldType ) );
                    }
                }
            }
            return obj;
        }
    }

    public class Sprite : Object {
    }

    public class SpriteRenderer : Behaviour {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Material : Object {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public float GetFloat( string name ) {
            float value;
            return floats.TryGetValue( name, out value ) ? value : 0f;
        }

        public void SetFloat( string name, float value ) {
            floats[ name ] = value;
        }
    }

    [Serializable]
    public struct Keyframe {
        public float time, value;
    }

    /// <summary>Linear between keys, held flat past the ends.</summary>
    [Serializable]
    public class AnimationCurve {
        public Keyframe[] keys = new Keyframe[ 0 ];

        /// <summary>
        /// Keys are joined by straight lines, since Keyframe carries no tangents; Unity
        /// interpolates with each key's tangents.
        /// </summary>
        public float Evaluate( float time ) {
            if( keys.Length == 0 ) {
                return 0f;
            }
            if( time <= keys[ 0 ].time ) {
                return keys[ 0 ].value;
            }
            for( int i = 1; i < keys.Length; i++ ) {
                if( time <= keys[ i ].time ) {
                    var a = keys[ i - 1 ];
                    var b = keys[ i ];
                    return Mathf.Lerp( a.value, b.value, (time - a.time) / (b.time - a.time) );
                }
            }
            return keys[ keys.Length - 1 ].value;
        }
    }

    /// <summary>Unnamed layers are called "Layer N", so that names and masks round-trip.</summary>
    [Serializable]
    public struct LayerMask {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        [SerializeField] int m_Mask;

        public int value {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int( LayerMask mask ) { return mask.m_Mask; }
        public static implicit operator LayerMask( int mask ) { return new LayerMask { m_Mask = mask }; }

        public static string LayerToName( int layer ) {
            // An unnamed layer gives "Layer N" here, where Unity's LayerToName returns an empty
            // string.
            return layer < names.Length && names[ layer ] != null ? names[ layer ] : "Layer " + layer;
        }

        public static int GetMask( params string[] layerNames ) {
            int mask = 0;
            for( int layer = 0; layer < 32; layer++ ) {
                if( layerNames.Contains( LayerToName( layer ) ) ) {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public class Collider2D : Behaviour {
        public bool isTrigger;

        public virtual Bounds bounds { get { return new Bounds( transform.position, Vector3.zero ); } }
        public Rigidbody2D attachedRigidbody { get { return GetComponentInParent<Rigidbody2D>(); } }
    }

    public class BoxCollider2D : Collider2D {
        public Vector2 size = Vector2.one;
        public Vector2 offset;

        /// <summary>
        /// Transform scale and rotation are not applied, while Unity's BoxCollider2D bounds follow
        /// both.
        /// </summary>
        public override Bounds bounds { get { return new Bounds( transform.position + (Vector3)offset, size ); } }
    }

    public class Rigidbody2D : Component {
        public Vector2 velocity;
        public bool isKinematic;
        public float gravityScale = 1f;
    }

    public class Effector2D : Behaviour {
    }

    public struct RaycastHit2D {
        public Collider2D collider;
        public Vector2 point;
    }

    public static class Physics2D {
        public static Vector2 gravity = new Vector2( 0, -9.81f );
        internal static readonly HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        /// <summary>The nearest active box collider on the mask along the ray; a ray starting inside one hits at once.</summary>
        public static RaycastHit2D Raycast( Vector2 origin, Vector2 direction, float distance, int layerMask ) {
            var dir = direction.normalized;
            var best = new RaycastHit2D();
            float bestT = float.PositiveInfinity;
            foreach( var box in Object.FindObjectsOfType<BoxCollider2D>() ) {
                if( !box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0 ) {
                    continue;
                }
                var b = box.bounds;
                float tMin = 0f, tMax = distance;
                if( Slab( origin.x, dir.x, b.min.x, b.max.x, ref tMin, ref tMax )
                    && Slab( origin.y, dir.y, b.min.y, b.max.y, ref tMin, ref tMax ) && tMin < bestT ) {
                    bestT = tMin;
                    best = new RaycastHit2D { collider = box, point = origin + dir * tMin };
                }
            }
            return best;
        }

        static bool Slab( float o, float d, float min, float max, ref float tMin, ref float tMax ) {
            if( Math.Abs( d ) < 1e-6f ) {
                return o >= min && o <= max;
            }
            float t1 = (min - o) / d, t2 = (max - o) / d;
            tMin = Math.Max( tMin, Math.Min( t1, t2 ) );
            tMax = Math.Min( tMax, Math.Max( t1, t2 ) );
            return tMin <= tMax;
        }

        /// <summary>Moves the non-kinematic bodies, then sends the trigger messages of overlapping pairs.</summary>
        internal static void Step() {
            float dt = Time.deltaTime;
            foreach( var body in Object.FindObjectsOfType<Rigidbody2D>() ) {
                if( !body.isKinematic ) {
                    // Only gravity moves a body: no mass, drag or collision response applies, so
                    // bodies pass through solid colliders. Unity's physics also steps at a fixed
                    // rate rather than once per frame.
                    body.velocity += gravity * body.gravityScale * dt;
                    body.transform.position += (Vector3)(body.velocity * dt);
                }
            }
            var colliders = Object.FindObjectsOfType<Collider2D>().Where( c => c.enabled ).ToArray();
            var now = new HashSet<(Collider2D, Collider2D)>();
            foreach( var trigger in colliders.Where( c => c.isTrigger ) ) {
                foreach( var other in colliders ) {
                    var body = other.attachedRigidbody;
                    if( other == trigger || body == null || body == trigger.attachedRigidbody || (other.isTrigger && now.Contains( (other, trigger) )) ) {
                        continue;
                    }
                    if( trigger.bounds.Intersects( other.bounds ) ) {
                        now.Add( (trigger, other) );
                        // OnTriggerEnter2D is never sent: a new overlap gets OnTriggerStay2D
                        // straight away, while Unity sends Enter first.
                        Message( trigger, other, "OnTriggerStay2D" );
                    }
                }
            }
            foreach( var pair in touching.Where( p => !now.Contains( p ) ).ToArray() ) {
                Message( pair.Item1, pair.Item2, "OnTriggerExit2D" );
            }
            touching.Clear();
            touching.UnionWith( now );
        }

        static void Message( Collider2D a, Collider2D b, string message ) {
            foreach( var m in a.gameObject.GetComponents<MonoBehaviour>() ) {
                m.Send( message, b );
            }
            foreach( var m in b.gameObject.GetComponents<MonoBehaviour>() ) {
                m.Send( message, a );
            }
        }
    }

    public class ParticleSystem : Component {
        public bool isPlaying { get; private set; }

        public void Play() {
            isPlaying = true;
        }

        public void Stop() {
            isPlaying = false;
        }
    }

    public static class AudioListener {
        public static float volume = 1f;
    }

    public class CanvasGroup : Behaviour {
        public float alpha = 1f;
    }

    public class PropertyAttribute : Attribute {
    }

    [AttributeUsage( AttributeTargets.Field )]
    public class SerializeField : Attribute {
    }

    public class HeaderAttribute : PropertyAttribute {
        public readonly string header;

        public HeaderAttribute( string header ) {
            this.header = header;
        }
    }

    public class SpaceAttribute : PropertyAttribute {
    }

    [AttributeUsage( AttributeTargets.Method )]
    public class ContextMenu : Attribute {
        public readonly string menuItem;

        public ContextMenu( string itemName ) {
            menuItem = itemName;
        }
    }
}

namespace UnityEngine.SceneManagement {

    public struct Scene {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode {
        Single,
        Additive
    }

    /// <summary>A load happens at the start of the next frame, running the builder the host registered.</summary>
    public static class SceneManager {
        internal static Scene active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene( string sceneName ) {
            Engine.pendingScene = sceneName;
        }

        public static Scene GetActiveScene() {
            return active;
        }

        internal static void RaiseLoaded() {
            if( sceneLoaded != null ) {
                sceneLoaded( active, LoadSceneMode.Single );
            }
        }
    }
}

namespace UnityEngine.Events {

    public delegate void UnityAction();

    public delegate void UnityAction<T0, T1>( T0 arg0, T1 arg1 );

    [Serializable]
    public class UnityEvent {
        List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener( UnityAction call ) {
            listeners.Add( call );
        }

        public void RemoveAllListeners() {
            listeners.Clear();
        }

        public void Invoke() {
            foreach( var call in listeners.ToArray() ) {
                call();
            }
        }

        internal UnityEvent Copy() {
            var copy = (UnityEvent)MemberwiseClone();
            copy.listeners = new List<UnityAction>( listeners );
            return copy;
        }
    }
}

namespace UnityEngine.UI {

    public class Button : Behaviour {
        public class ButtonClickedEvent : UnityEvent {
        }

        /// <summary>
        /// Nothing here raises onClick or reads interactable. No event system dispatches clicks or
        /// pointer handlers, as Unity's EventSystem would.
        /// </summary>
        public bool interactable = true;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace UnityEngine.EventSystems {

    public class PointerEventData {
    }

    public interface IEventSystemHandler {
    }

    public interface IPointerDownHandler : IEventSystemHandler {
        void OnPointerDown( PointerEventData eventData );
    }

    public interface IPointerUpHandler : IEventSystemHandler {
        void OnPointerUp( PointerEventData eventData );
    }
}
