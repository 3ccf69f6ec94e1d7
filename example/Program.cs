using System;
using UnityEngine;

namespace Example {

    public static class Program {

        /// <summary>Starts at StartMenu, or at the scene named as the first argument, and reads commands.</summary>
        public static void Main( string[] args ) {
            Scenes.Start( args.Length > 0 ? args[ 0 ] : Scenes.StartMenuScene );
            Engine.Frame();
            Console.WriteLine( Host.State() );
            string line;
            while( (line = Console.ReadLine()) != null && Host.Run( line ) ) {
                Console.WriteLine( Host.State() );
            }
            Engine.Quit();
        }
    }
}
