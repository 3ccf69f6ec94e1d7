/*
 * Emits oil drops as separate physics GameObjects at a fixed rate along the spawner's facing, and
 * tracks them so they can later be destroyed or frozen together. The ParticleSystem serves as the
 * on/off switch: while it plays, Update emits drops until the spray time runs out or the emitted
 * count reaches ParticleCeiling. SetParticleCeiling and ResetCounters belong before SpawnOil. The
 * ceiling starts at 0, and emitted is not cleared by SpawnOil, so without them the spray stops on
 * its first frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    /// <summary>
    /// Sprays oil particles at a steady rate in the direction of its rotation, up to a ceiling that the
    /// spray time sets.
    /// </summary>
    public class OilSpawner : MonoBehaviour {

        [SerializeField] protected ParticleSystem particles;
        [SerializeField] protected float emitRate = 15f;
        [SerializeField] protected float particleSize = 0.2f;

        readonly List<OilParticle> spawned = new List<OilParticle>();
        float sprayTimeLeft, speed, emitDue;
        int emitted;

        public ParticleSystem ParticleSystem { get { return particles; } }
        public int ParticleCeiling { get; protected set; }
        public bool Spawning { get { return particles.isPlaying; } }

        public bool OilFalling {
            get { return spawned.Any( p => p != null && p.gameObject.activeSelf && !p.GetComponent<Rigidbody2D>().isKinematic ); }
        }

        public void SetParticleCeiling( float sprayTime ) {
            // There is at least one drop. For example, 0.5 s at the default 15 per second gives
            // ceil(7.5) = 8 drops, and 0 s still gives 1.
            ParticleCeiling = Mathf.Max( 1, Mathf.CeilToInt( sprayTime * emitRate ) );
        }

        public void ResetCounters() {
            emitted = 0;
            emitDue = 0f;
        }

        public void SpawnOil( float sprayTime, float spraySpeed ) {
            sprayTimeLeft = sprayTime;
            speed = spraySpeed;
            particles.Play();
        }

        void Update() {
            if( !Spawning ) {
                return;
            }
            // Fractions carry over between frames. At 15 per second and 0.05 s frames, 0.75 is due
            // after one frame, so the first drop comes on the second frame with 0.5 left over.
            emitDue += emitRate * Time.deltaTime;
            while( emitDue >= 1f && emitted < ParticleCeiling ) {
                emitDue -= 1f;
                Emit();
            }
            sprayTimeLeft -= Time.deltaTime;
            // The spray stops on whichever comes first. emitDue is not cleared here, so a leftover
            // fraction counts toward the next spray unless ResetCounters runs.
            if( sprayTimeLeft <= 0f || emitted >= ParticleCeiling ) {
                particles.Stop();
            }
        }

        void Emit() {
            emitted++;
            var drop = new GameObject( "OilParticle" ) { layer = GameSettings.Instance.oilCatch.oilParticleLayer };
            // Drops live beside the spawner, so they pan with the level.
            drop.transform.SetParent( transform.parent );
            drop.transform.position = transform.position;
            // The spawner's right axis, turned by its rotation, times the spray speed. A rotation
            // of 90 degrees about z sprays straight up.
            drop.AddComponent<Rigidbody2D>().velocity = (Vector2)(transform.rotation * Vector3.right) * speed;
            drop.AddComponent<BoxCollider2D>().size = new Vector2( particleSize, particleSize );
            spawned.Add( drop.AddComponent<OilParticle>() );
        }

        public void StopAndClear() {
            particles.Stop();
            // The null checks skip drops destroyed elsewhere, since Unity's == treats destroyed
            // objects as null.
            foreach( var drop in spawned.Where( p => p != null ) ) {
                Destroy( drop.gameObject );
            }
            spawned.Clear();
        }

        /// <summary>
        /// Stops the spray and leaves the drops already out to fall.
        /// </summary>
        public void StopAndPhysics() {
            particles.Stop();
        }

        /// <summary>
        /// Freezes every drop still out into one static object at position, on layer.
        /// </summary>
        public Transform CleanupToImposter( int layer, Vector3 position ) {
            var imposter = new GameObject( "OilImposter" ) { layer = layer };
            imposter.transform.position = position;
            foreach( var drop in spawned.Where( p => p != null ) ) {
                var body = drop.GetComponent<Rigidbody2D>();
                body.velocity = Vector2.zero;
                body.isKinematic = true;
                drop.gameObject.layer = layer;
                // Parented to the imposter, the drops move or get destroyed with that one object,
                // and they are no longer tracked afterwards.
                drop.transform.SetParent( imposter.transform );
            }
            spawned.Clear();
            return imposter.transform;
        }
    }
}
