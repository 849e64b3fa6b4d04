using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace Fendatro
{
	public class AudioManager
	{
		public const  string                                          choiceNone = "None";
		private static readonly string[]                              typesCommon = { "Panel", "Slate", "Wall", "Glass" };
		private static readonly string[]                              typesCUA = { "CustomUnityAsset" };
		public static readonly  List<string>                          soundProducersChoices = new List<string>
		                                                                                      {
			                                                                                      "Everything",
			                                                                                      "Floors, Walls, Glass, CUAs",
			                                                                                      "Floors, Walls, Glass",
			                                                                                      "CUAs",
			                                                                                      "Only this..." };

		public  Dictionary< Collider, bool >    soundProducers;
		public  readonly JSONStorableStringChooser  jsSoundProducers;
		public  readonly JSONStorableStringChooser  jsOnlyFromThis;
		public  readonly JSONStorableFloat          jsBaseVolume;
		public  readonly JSONStorableFloat          jsBasePitch;
		public  readonly JSONStorableStringChooser  soundLibrary;
		private          bool                       onlyThisActive;
		private          string[]                   activeTypes;
		private readonly System.Random              rnd                = new System.Random();

		// atoms that are never sound producers
		private static readonly HashSet<string> ExcludedAtoms = new HashSet<string>
		{ "CoreControl", "[CameraRig]", "WindowCamera" };

		public static MeshVR.AssetLoader.AssetBundleFromFileRequest footstepBundle;

		public static string resolvedBundlePath;

		// Every mechanics host that uses the clips. The bundle is loaded once and
		// shared, so it must stay resident until the last host releases it.
		private static readonly HashSet<Mechanics> liveHosts = new HashSet<Mechanics>();

		public AudioManager()
		{
			soundLibrary     = new JSONStorableStringChooser( "soundLibrary", (List<string>) null, "heels", "Sound Library",
				new JSONStorableStringChooser.SetStringCallback( ApplyLibrary ) );
			// Starts on index 2, "Floors, Walls, Glass".
			jsSoundProducers = new JSONStorableStringChooser( "soundProducers", soundProducersChoices, soundProducersChoices[ 2 ], "Sound Producers",
				new JSONStorableStringChooser.SetStringCallback( ApplyProducers ) );
			jsOnlyFromThis   = new JSONStorableStringChooser( "onlySoundFromThis", (List<string>) null, choiceNone, "Only this",
				new JSONStorableStringChooser.SetStringCallback( ApplyOnlyFromThis ) );
			jsBaseVolume     = new JSONStorableFloat( "Base Volume", 5f, 0f, 50f, false, true );
			jsBasePitch      = new JSONStorableFloat( "Base Pitch", 1f, 0f, 2f, true, true );
		}

		/// <summary>
		/// Registers the host first so a load still in flight will notify it from OnBundleLoaded;
		/// if the bundle is already loaded the host is readied at once instead.
		/// </summary>
		public static void LoadBundle( Mechanics host )
		{
			liveHosts.Add( host );

			// Null checks come before OnBundleReady because ApplyLibrary and availableLibraries
			// both depend on the loaded bundle.
			if ( footstepBundle != null && footstepBundle.assetBundle != null )
			{
				host.audio.OnBundleReady();
				host.SetFootStepsEnabled( host.footStepsEnabled.val );
				return;
			}

			// A request that exists but has no bundle yet is still loading, so no second request
			// is queued; the callback will reach this host through liveHosts.
			if ( footstepBundle == null )
			{
				MeshVR.AssetLoader.AssetBundleFromFileRequest req = new MeshVR.AssetLoader.AssetBundleFromFileRequest();
				req.path = resolvedBundlePath;
				req.callback = OnBundleLoaded;
				footstepBundle = req;
				MeshVR.AssetLoader.QueueLoadAssetBundleFromFile( req );
			}
		}

		/// <summary>
		/// Rebuilds every host's cache from its current choice, dropping per-collider results that
		/// may be out of date after atoms change.
		/// </summary>
		public static void RescanSoundProducers()
		{
			foreach ( Mechanics host in liveHosts )
				host.audio.ApplyProducers( host.audio.jsSoundProducers.val );
		}

		// choose the choices list
		public void ApplyProducers( string choice )
		{
			onlyThisActive = false;

			switch ( choice )
			{
				case "Everything":
					soundProducers = null;
					activeTypes = null;
					break;

				case "Floors, Walls, Glass":
					activeTypes = typesCommon;
					soundProducers = new Dictionary< Collider, bool >();
					break;

				case "Floors, Walls, Glass, CUAs":
					activeTypes = typesCommon.Concat( typesCUA ).ToArray();
					soundProducers = new Dictionary< Collider, bool >();
					break;

				case "CUAs":
					activeTypes = typesCUA;
					soundProducers = new Dictionary< Collider, bool >();
					break;

				case "Only this...":
					onlyThisActive = true;
					activeTypes = null;
					SetSoundProducerAtomByName( jsOnlyFromThis.val );
					break;
			}
			ApplyOnlyThisVisibility();
		}

		public void ApplyOnlyFromThis( string atomName )
		{
			// Ignored unless the mode is "Only this...", so picking an atom while another mode is
			// active changes nothing.
			if ( jsSoundProducers.val != soundProducersChoices[ 4 ] )
				return;

			onlyThisActive = true;
			activeTypes    = null;
			SetSoundProducerAtomByName( atomName );
			ApplyOnlyThisVisibility();
		}

		public void RefreshOnlyThis()
		{
			RefreshOnlyThisChoices();
			ApplyOnlyThisVisibility();
		}

		private void ApplyOnlyThisVisibility()
		{
			if ( jsOnlyFromThis.popup == null )
				return;

			jsOnlyFromThis.popup.gameObject.SetActive( onlyThisActive );
			if ( !onlyThisActive && jsOnlyFromThis.popup.popupPanel != null )
				jsOnlyFromThis.popup.popupPanel.gameObject.SetActive( false );
		}

		public void RefreshOnlyThisChoices()
		{
			List<string> atoms = new List<string> { choiceNone };
			atoms.AddRange( SuperController.singleton.GetAtomUIDs()
				.Where( uid => !ExcludedAtoms.Contains( uid )
				               && SuperController.singleton.GetAtomByUid( uid ).type != "Person" ) );
			jsOnlyFromThis.choices = atoms;
		}

		/// <summary>
		/// Choosing None leaves soundProducers empty, and Matches finds no atom by that name, so
		/// nothing is a producer.
		/// </summary>
		private void SetSoundProducerAtomByName( string atomName )
		{
			soundProducers = new Dictionary< Collider, bool >();
		}

		// Decides (and caches) whether a collider counts as a sound source.
		public bool IsSoundProducer( Collider collider )
		{
			if ( soundProducers == null )
				return true; // Everything

			bool cached;
			if ( soundProducers.TryGetValue( collider, out cached ) )
				return cached;

			Atom atom = GetAtom( collider );
			// Colliders named "control" never count, and the result, including false, is cached
			// per collider until the next ApplyProducers.
			cached = atom != null && Matches( atom ) && collider.name != "control";
			soundProducers.Add( collider, cached );
			return cached;
		}

		private bool Matches( Atom atom )
		{
			if ( onlyThisActive )
				return atom.uid == jsOnlyFromThis.val;
			// Matching is by substring of the atom type, so any type containing "Wall" or "Glass",
			// for example, is accepted.
			return activeTypes == null || activeTypes.Any( t => atom.type.Contains( t ) );
		}

		// The atom whose transform or reParentObject is the nearest ancestor of the collider.
		public static Atom GetAtom( Collider collider )
		{
			Transform t = collider.transform;
			Atom best = null;
			int bestDepth = int.MaxValue;

			foreach ( Atom a in SuperController.singleton.GetAtoms() )
			{
				Transform anchor = a.reParentObject ?? a.transform;
				if ( anchor == null )
					continue;

				int depth = 0;
				Transform cur = t;
				// Walking stops once it reaches bestDepth, because a deeper match could not
				// replace the current best; ties keep the atom found first.
				while ( cur != null && cur != anchor && depth < bestDepth )
				{
					cur = cur.parent;
					depth++;
				}
				if ( cur == anchor && depth < bestDepth )
				{
					bestDepth = depth;
					best = a;
				}
			}
			return best;
		}

		public bool HasClips
		{
			get { return clips != null && clips.Count > 0; }
		}

		// Called once the bundle and a host are both available, in either order.
		private void OnBundleReady()
		{
			if ( availableLibraries == null )
				return;
			soundLibrary.choices = availableLibraries;
			ApplyLibrary( soundLibrary.val );
		}

		// containes all avaliable audio libraries names
		private static List<string> availableLibraries = null;

		// clips from active library
		private List<AudioClip> clips;
		private List<AudioClip> remainingClips;

		// select audio library
		public void ApplyLibrary( string library )
		{
			if ( footstepBundle == null || footstepBundle.assetBundle == null )
				return;

			IEnumerable<string> assets = footstepBundle.assetBundle.GetAllAssetNames()
				.Where( x => x.EndsWith( ".ogg" ) || x.EndsWith( ".wav" ) || x.EndsWith( ".mp3" ) );

			// Library name is the third path segment of each asset name; a path with fewer than
			// three segments throws here, and a name matching no library leaves clips empty.
			clips = assets
				.Where( x => x.Split( '/' )[ 2 ] == library )
				.Select( x => footstepBundle.assetBundle.LoadAsset< AudioClip >( x ) )
				.ToList();
			remainingClips = new List< AudioClip >( clips );
		}

		// return random clip from active audio library
		public AudioClip GetRandomClip()
		{
			if ( clips == null || clips.Count == 0 )
				return null;

			// A single clip is always returned without touching remainingClips, so it repeats.
			if ( clips.Count == 1 )
				return clips[ 0 ];

			AudioClip clip = remainingClips[ rnd.Next( 0, remainingClips.Count ) ];
			// Each clip is drawn at most once per cycle; when the pool empties it refills from
			// clips without the clip just drawn, so no clip plays twice in a row.
			remainingClips.Remove( clip );
			if ( remainingClips.Count == 0 )
			{
				remainingClips = new List< AudioClip >( clips );
				remainingClips.Remove( clip );
			}
			return clip;
		}

		/// <summary>
		/// Clears this host's clips even while other hosts remain, since they only point into the
		/// shared bundle being released.
		/// </summary>
		public static void ReleaseBundle( Mechanics host )
		{
			liveHosts.Remove( host );
			host.audio.clips = null;
			host.audio.remainingClips = null;

			// The bundle is unloaded only when no host is left; releasing earlier would pull clips
			// out from under the remaining hosts.
			if ( liveHosts.Count > 0 || footstepBundle == null )
				return;

			// Last host gone: tear the shared bundle down so the next load starts fresh.
			availableLibraries = null;
			MeshVR.AssetLoader.DoneWithAssetBundleFromFile( resolvedBundlePath );
			footstepBundle = null;
		}

		/// <summary>
		/// A failed load returns early, so footstepBundle keeps the empty request and LoadBundle
		/// will not queue another one until ReleaseBundle clears it. A request released while it
		/// was loading is no longer footstepBundle, and its bundle is not taken up again.
		/// </summary>
		private static void OnBundleLoaded( MeshVR.AssetLoader.AssetBundleFromFileRequest request )
		{
			if ( request.assetBundle == null || request != footstepBundle )
				return;

			// Library names are taken once from the shared bundle and reused by every host;
			// Distinct keeps one entry per folder however many clips it holds.
			availableLibraries = request.assetBundle.GetAllAssetNames()
				.Where( x => x.EndsWith( ".ogg" ) || x.EndsWith( ".wav" ) || x.EndsWith( ".mp3" ) )
				.Select( x => x.Split( '/' )[ 2 ] ) // get audio library name from path
				.Distinct()
				.ToList();

			foreach ( Mechanics host in liveHosts )
			{
				host.audio.OnBundleReady();
				host.SetFootStepsEnabled( host.footStepsEnabled.val );
			}
		}
	}
}
