/*
 * Keeps the game's worlds, each with its level assets, hole sprite and sound name, in one asset
 * that is loaded on first use, and maps a level back to the world that lists it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Brinonor.OilHunt2 {

    public class OverworldSettings : ScriptableObject {

        static OverworldSettings _instance;
        public static OverworldSettings Instance {
            get {
                if( _instance == null ) {
                    // If no such Resources asset exists, the field stays null, so every later
                    // access tries the load again.
                    _instance = Resources.Load<OverworldSettings>( "OverworldSettings" );
                }
                return _instance;
            }
        }

        [Serializable] public class WorldData {
            public string id;
            public List<LevelData> levels = new List<LevelData>();
            public Sprite pipeHole;
            public string worldSounds;
        }

        public WorldData[] worlds = new WorldData[ 0 ];

        public WorldData GetWorldForLevelData( LevelData level ) {
            // Levels are matched by id, since a level may be loaded as a copy of the asset.
            if( level == null ) {
                return null;
            }
            // The first world with a matching id wins, and no match gives null.
            return worlds.FirstOrDefault( world => world.levels.Any( l => l.LevelId == level.LevelId ) );
        }
    }
}
