/*
 * Turns typed text lines into simulated player input for the running game, then reports what the
 * game shows. Run splits a line on spaces, picks the command from the first word, and reads later
 * words through Arg and Count, which fall back to an empty string and to 1. Input commands share
 * one shape: apply the input, call Engine.Frames with the count, release the input, then call
 * Engine.Frame once more after the release. State builds the text that the caller prints after
 * each command.
 */
using Brinonor.OilHunt2;
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example {

    /// <summary>
    /// Runs the typed commands as a player's hands would: keys, touches, presses and clicks, each over
    /// a number of frames.
    /// </summary>
    public static class Host {

        /// <summary>Runs one command line; false once the game should end.</summary>
        public static bool Run( string line ) {
            // RemoveEmptyEntries makes repeated spaces harmless. A blank line yields no words, so
            // it does nothing and returns true.
            var words = line.Split( new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
            if( words.Length == 0 ) {
                return true;
            }
            switch( words[ 0 ] ) {
                case "wait":
                    Engine.Frames( Count( words, 1 ) );
                    break;
                case "key":
                    KeyCode key;
                    // The argument gets "Arrow" appended and is parsed ignoring case, so "key left
                    // 5" holds KeyCode.LeftArrow over Engine.Frames(5). A name that matches no
                    // such key is reported, and nothing is pressed.
                    if( !Enum.TryParse( Arg( words, 1 ) + "Arrow", true, out key ) ) {
                        Console.WriteLine( "unknown key: " + Arg( words, 1 ) );
                        break;
                    }
                    Input.SetKey( key, true );
                    Engine.Frames( Count( words, 2 ) );
                    Input.SetKey( key, false );
                    Engine.Frame();
                    break;
                case "touch":
                    // Coordinates are parsed with the invariant culture, so they use a decimal
                    // point. For example, "touch 120.5 300 4" holds touch 0 at (120.5, 300) over a
                    // count of 4.
                    Touch( new Vector2( float.Parse( Arg( words, 1 ), CultureInfo.InvariantCulture ), float.Parse( Arg( words, 2 ), CultureInfo.InvariantCulture ) ), Count( words, 3 ) );
                    break;
                case "tap":
                    // A touch with a count of 1 at the screen centre, halving Screen.width and
                    // Screen.height.
                    Touch( new Vector2( Screen.width / 2f, Screen.height / 2f ), 1 );
                    break;
                case "press":
                    Press( Arg( words, 1 ), Count( words, 2 ) );
                    break;
                case "click":
                    Click( Arg( words, 1 ) );
                    // Click fires the button's listeners without stepping the engine, so the frame
                    // is run here.
                    Engine.Frame();
                    break;
                case "menu":
                    // Every word after the second is joined back with single spaces, so a menu
                    // item name may contain spaces.
                    if( !Engine.RunContextMenu( Arg( words, 1 ), string.Join( " ", words.Skip( 2 ) ) ) ) {
                        Console.WriteLine( "no such menu item" );
                    }
                    Engine.Frame();
                    break;
                // Does nothing by itself, because Program prints the state after every command.
                case "state":
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine( "commands: wait N | key LEFT|RIGHT|DOWN N | touch X Y N | tap | press NAME N | click NAME | menu NAME ITEM | state | quit" );
                    break;
            }
            return true;
        }

        static string Arg( string[] words, int index ) {
            return index < words.Length ? words[ index ] : "";
        }

        /// <summary>
        /// A missing or non-numeric count becomes 1, so "wait" alone calls Engine.Frames(1).
        /// </summary>
        static int Count( string[] words, int index ) {
            int count;
            return int.TryParse( Arg( words, index ), out count ) ? count : 1;
        }

        static void Touch( Vector2 position, int frames ) {
            Input.SetTouch( 0, position );
            Engine.Frames( frames );
            Input.ReleaseTouch( 0 );
            Engine.Frame();
        }

        static void Press( string name, int frames ) {
            // GameObject.Find only sees active objects, so an object under an inactive parent is
            // reported as not showing.
            var go = GameObject.Find( name );
            if( go == null ) {
                Console.WriteLine( "nothing named " + name + " is showing" );
                return;
            }
            // One event data object is passed to both the down and up handlers. Only handlers on
            // this object are called, not those on its children.
            var data = new PointerEventData();
            foreach( var handler in go.GetComponents<IPointerDownHandler>() ) {
                handler.OnPointerDown( data );
            }
            Engine.Frames( frames );
            foreach( var handler in go.GetComponents<IPointerUpHandler>() ) {
                handler.OnPointerUp( data );
            }
            Engine.Frame();
        }

        public static bool Click( string name ) {
            var go = GameObject.Find( name );
            // The found object needs a Button that is active, enabled and interactable. Otherwise
            // the method prints a message and returns false without invoking anything.
            var button = go == null ? null : go.GetComponent<Button>();
            if( button == null || !button.isActiveAndEnabled || !button.interactable ) {
                Console.WriteLine( name + " can't be clicked now" );
                return false;
            }
            // onClick runs its listeners synchronously. No frame is advanced here, so callers step
            // the engine themselves.
            button.onClick.Invoke();
            return true;
        }

        /// <summary>The state line, then one line for each visible label.</summary>
        public static string State() {
            var text = "scene=" + SceneManager.GetActiveScene().name;
            // The game fields are appended only while a GameManagerBase instance exists; otherwise
            // the line holds just the scene name. Numbers use the invariant culture, so an energy
            // of 12.345 prints as energy=12.3.
            var game = GameManagerBase.Instance;
            if( game != null ) {
                text += string.Format( CultureInfo.InvariantCulture,
                    " phase={0} running={1} energy={2:F1} ratio={3:F2} oil={4:F1} x={5:F2} overCave={6} paused={7}",
                    game.Phase, game.GameRunning, game.PlayerEnergy.Value, game.EnergyRatio.Value,
                    game.PlayerOilCollected.Value, game.Player.transform.localPosition.x, game.OverCave, game.GamePaused.Value );
            }
            // FindObjectsOfType returns only active labels, and labels with empty text are
            // skipped. Each remaining label adds a line with its object name and its text.
            foreach( var label in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Where( l => l.text != "" ) ) {
                text += Environment.NewLine + "text: " + label.name + ": " + label.text;
            }
            return text;
        }
    }
}
