/*
 * Holds tutorial tuning values in a ScriptableObject asset. The asset is loaded lazily from
 * Resources by the name "TutorialSettings" on the first Instance read and cached in _instance. The
 * fields cover tap notification timing, movement, cave and catch thresholds, a pause time scale,
 * the tutorial level and text ids. If no asset is found, Instance returns null and the next read
 * tries loading again.
 */
using UnityEngine;
using UnityToolbag;
using UnityToolbag.TextSource;
using DG.Tweening;

namespace Brinonor.OilHunt2.Tutorial
{
	public class TutorialSettings : ScriptableObject
	{
		#region Singleton

		static TutorialSettings _instance;
		public static TutorialSettings Instance {
			get
			{
				// Unity's overloaded null check also treats a destroyed asset as null, so it gets
				// reloaded.
				if ( _instance == null )
				{
					_instance = Resources.Load<TutorialSettings>( "TutorialSettings" );
				}
				return _instance;
			}
		}
			
		#endregion

		/// <summary>
		/// Groups the tutorial's texts as TextSource ids, each marked with TextSourceId, rather
		/// than as displayed strings.
		/// </summary>
		[System.Serializable]
		public struct Texts
		{
			[TextSourceId]
			public string moveForward;

			[TextSourceId]
			public string moveBackward;

			[TextSourceId]
			public string initialMove;

			[TextSourceId]
			public string findCave;

			[TextSourceId]
			public string overCave;

			[TextSourceId]
			public string pipeRelease;

			[TextSourceId]
			public string oilCatch;

			[TextSourceId]
			public string catchContinue;

			[TextSourceId]
			public string catchFill;

			[TextSourceId]
			public string nextButtonText;
		}
			
		public bool skipTutorial = false;

		public float tapNotifyWaitTime = 3.0f;
		public float tapNotifyFadeIn = 0.5f;
		public float tapNotifyScaleUp;
		public float tapNotifyScaleTime;
		public int tapNotifyLoops;
		public float tapNotifyPause;
		public Ease tapNotifyEase;

		public float notifyTime = 2.0f;
		public float resetTime = 1.0f;
		public float tapMoveMinDistance = 1.0f; // meter
		public float caveBoundary = 2.0f; // meter
		public float firstCaveBoundary = 4.0f; // meter

		public float catchMinAmount = 5.0f;
		public float catchMoveMinDistance = 0.5f; // meter

		[Space]
		public float pauseTimeScale = 0.0f;
		public float pauseTimeDuration;

		public LevelData tutorialLevel;

		/// <summary>
		/// Each entry is a text id, kept in order and reorderable in the inspector.
		/// </summary>
		[Reorderable]
		[TextSourceId]
		public string[] dialogue;

		public Texts text;
	}
}
