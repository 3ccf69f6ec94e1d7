// Stand-in for the Spine runtime (Spine, Spine.Unity) with placeholder art: every animation lasts the same
// fixed time and carries no events; Complete fires at the end of each pass, then a queued entry follows.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Spine {

    public class Animation {
        public string Name { get; internal set; }
    }

    public class Event {
    }

    public class TrackEntry {
        internal float trackTime;
        internal bool finished;

        public Animation Animation { get; internal set; }
        public bool Loop { get; internal set; }
        public float TimeScale = 1f;

        public event AnimationState.TrackEntryDelegate Complete;
#pragma warning disable 0067 // the placeholder animations carry no events
        public event AnimationState.TrackEntryEventDelegate Event;
#pragma warning restore 0067

        internal void RaiseComplete() {
            if( Complete != null ) {
                Complete( this );
            }
        }
    }

    public class AnimationState {
        public delegate void TrackEntryDelegate( TrackEntry trackEntry );

        public delegate void TrackEntryEventDelegate( TrackEntry trackEntry, Event e );

        public const float PlaceholderDuration = 0.5f;
        const string Empty = "<empty>";

        readonly Dictionary<int, TrackEntry> tracks = new Dictionary<int, TrackEntry>();
        readonly Dictionary<int, Queue<TrackEntry>> queues = new Dictionary<int, Queue<TrackEntry>>();

        public TrackEntry SetAnimation( int trackIndex, string animationName, bool loop ) {
            Queue( trackIndex ).Clear();
            var entry = new TrackEntry { Animation = new Animation { Name = animationName }, Loop = loop };
            tracks[ trackIndex ] = entry;
            return entry;
        }

        /// <summary>
        /// delay is ignored: the queued entry takes over when the current one finishes a pass,
        /// while Spine uses delay to place its start.
        /// </summary>
        public TrackEntry AddAnimation( int trackIndex, string animationName, bool loop, float delay ) {
            var current = GetCurrent( trackIndex );
            if( current == null || current.finished ) {
                return SetAnimation( trackIndex, animationName, loop );
            }
            var entry = new TrackEntry { Animation = new Animation { Name = animationName }, Loop = loop };
            Queue( trackIndex ).Enqueue( entry );
            return entry;
        }

        /// <summary>
        /// mixDuration is ignored, and the empty entry then runs the placeholder duration and
        /// raises Complete like any other entry.
        /// </summary>
        public TrackEntry SetEmptyAnimation( int trackIndex, float mixDuration ) {
            return SetAnimation( trackIndex, Empty, false );
        }

        public void SetEmptyAnimations( float mixDuration ) {
            foreach( var track in tracks.Keys.ToArray() ) {
                SetEmptyAnimation( track, mixDuration );
            }
        }

        public void ClearTrack( int trackIndex ) {
            tracks.Remove( trackIndex );
            Queue( trackIndex ).Clear();
        }

        public TrackEntry GetCurrent( int trackIndex ) {
            TrackEntry entry;
            return tracks.TryGetValue( trackIndex, out entry ) ? entry : null;
        }

        Queue<TrackEntry> Queue( int trackIndex ) {
            Queue<TrackEntry> queue;
            if( !queues.TryGetValue( trackIndex, out queue ) ) {
                queues[ trackIndex ] = queue = new Queue<TrackEntry>();
            }
            return queue;
        }

        public void Update( float delta ) {
            foreach( var track in tracks.Keys.ToArray() ) {
                var entry = tracks[ track ];
                entry.trackTime += delta * entry.TimeScale;
                // Each pass uses up one placeholder duration. A looping entry at 0.3 updated by
                // 0.8 reaches 1.1, raises Complete twice and keeps 0.1.
                while( !entry.finished && entry.trackTime >= PlaceholderDuration ) {
                    entry.trackTime -= PlaceholderDuration;
                    entry.RaiseComplete();
                    if( !tracks.ContainsKey( track ) || tracks[ track ] != entry ) {
                        break;
                    }
                    var queue = Queue( track );
                    if( queue.Count > 0 ) {
                        var next = queue.Dequeue();
                        next.trackTime = entry.trackTime;
                        tracks[ track ] = entry = next;
                    }
                    else if( !entry.Loop ) {
                        entry.finished = true;
                    }
                }
            }
        }
    }
}

namespace Spine.Unity {

    public class SkeletonAnimation : MonoBehaviour {
        public AnimationState state;
        public float timeScale = 1f;

        public AnimationState AnimationState { get { return state; } }

        void Awake() {
            state = new AnimationState();
        }

        void Update() {
            state.Update( Time.deltaTime * timeScale );
        }
    }
}
