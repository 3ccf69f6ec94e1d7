/*
 * Holds the game's tuning in one ScriptableObject asset, grouped into serialized structs for
 * prefabs, geometry, caves, movement and oil catching. Instance loads the asset from Resources on
 * first use and returns the same object on later calls.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    public class GameSettings : ScriptableObject {

        static GameSettings _instance;
        public static GameSettings Instance {
            get {
                // Loaded lazily from the asset named "GameSettings" in a Resources folder.
                if( _instance == null ) {
                    // If no asset is found, the field stays null and the next call tries to load
                    // again.
                    _instance = Resources.Load<GameSettings>( "GameSettings" );
                }
                return _instance;
            }
        }

        /// <summary>
        /// These structs are copied by value, so changes must go through the field itself, as in
        /// settings.prefabs.pipe = pipe, and not through a local copy.
        /// </summary>
        [Serializable] public struct PrefabSettings {
            public PlayerCatcher player;
            public OilPipe pipe;
        }

        [Serializable] public struct GeometrySettings {
            public float sideLimits;
        }

        [Serializable] public struct CaveSettings {
            public Material oilCaveMaterial;
            public float waveFrequency;
            public int oilCaveLayer;
            public float missPaddingTime;
            public float pipeExtendSpeed;
            public float pipeMaxHeight;
            public bool useAnimEvent;
            public float pipeFloorHeight;
            public float pipeFudgeFactor;
            public float pipeFallTime;
            public AnimationCurve pipeInsertCurve;
            public float pipeFadeTime;
            public float drainTimeStartCatch;
            public float bonusDepth;
            public Ease oilLevelEase;

            /// <summary>
            /// Builds a mask holding one layer from the layer index. For example, oilCaveLayer 8
            /// gives 1 &lt;&lt; 8 = 256, which matches only objects on layer 8.
            /// </summary>
            public LayerMask OilMask { get { return 1 << oilCaveLayer; } }
        }

        [Serializable] public struct MovementSettings {
            public float minTapTime;
            public AnimationCurve touch3DCurve;
            public float startingEnergy;
            public float startingRatio;
            public float moveSpeed;
            public float brakeSpeed;
            public float accelerateSpeed;
            public float decelerateSpeed;
            public float movementDeadZone;
            public bool refScreenCenter;
            public float camForwardMax;
            public float camSmoothMin;
            public float camSmoothMax;
            public float camMaxSpeed;
            public float inputStartEnergy;
            public float energyRate;
            public float exhaustionThreshold;
            public float exhaustionBrakeForce;
            public float exhaustionSpeed;
        }

        [Serializable] public struct OilCatchSettings {
            public float minimumTime;
            public float oilDurationUnit;
            public float oilRatioToMaxSpeed;
            public float spraySpeedMin;
            public float spraySpeedMax;
            public float cooldown;
            public float catchZoneRadius;
            public float oilEnergyMultiplier;
            public int oilParticleLayer;
            public LayerMask oilParticleMask;
        }

        public PrefabSettings prefabs;
        public GeometrySettings geometry;
        public CaveSettings caves;
        public MovementSettings movement;
        public OilCatchSettings oilCatch;
    }
}
