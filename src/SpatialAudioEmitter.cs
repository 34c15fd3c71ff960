/*
 * Plays a fixed, looping, fully 3D sound whose volume follows the ambience setting every frame.
 * Start checks the dependencies, optionally takes the campfire loop and its distances from the
 * shared audio library, and configures the AudioSource; Update keeps the volume current and stops
 * a campfire sound once the attached fire stops burning.
 */
using UnityEngine;

namespace TheLastFort {

	/// <summary>Фиксированный 3D-источник зацикленного звука уровня, например костра.</summary>
	public sealed class SpatialAudioEmitter : UnityEngine.MonoBehaviour {

		[UnityEngine.SerializeField] UnityEngine.AudioSource source;
		[UnityEngine.SerializeField, UnityEngine.Range (0f, 1f)] float volume = 0.6f;
		[UnityEngine.SerializeField, UnityEngine.Tooltip ("Брать треск огня из общей библиотеки. Иначе клип назначается в AudioSource.")]
		bool campfire;
		GameSettings settings;
		Campfire fire;

		void Start () {
			settings = GameSettings.Active;
			if (source == null || settings == null) {
				UnityEngine.Debug.LogError ("Пространственному звуку нужны AudioSource и GameSettings сцены.", this); enabled = false; return;
			}
			fire = GetComponent<Campfire> ();
			if (campfire)
				if (GameAudioDirector.Active != null) {
					GameAudioLibrary library = GameAudioDirector.Active.Library;
					source.clip = library.campfireLoop;
					source.minDistance = library.nearDistance;
					source.maxDistance = library.farDistance;
				}
			source.spatialBlend = 1f;
			source.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
			source.dopplerLevel = 0f;
			source.loop = true;
			source.volume = volume * settings.Current.ambience;
			// Without a clip nothing plays, and Update never restarts a stopped source.
			if (source.clip != null) source.Play ();
		}

		void Update () {
			if (source == null || settings == null) return;
			source.volume = volume * settings.Current.ambience;
			if (campfire && fire != null && !fire.IsBurning && source.isPlaying) source.Stop ();
		}
	}
}
