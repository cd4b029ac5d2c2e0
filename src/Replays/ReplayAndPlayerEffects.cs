/*
 * Keeps replay state and drives multiplayer player effects. On the replay side, a keyed snapshot
 * map holds the latest value per identity, a Harmony postfix reports spawned game components to
 * the plugin, a scope undoes recorded changes in reverse order, and two helpers map and advance a
 * playback clock. On the player side, purely visual projectiles fly ballistically, blood gore is
 * spawned on request, and thrown saws are synchronised. A Chainsaw.Start patch registers local
 * saws; repeated Update calls send their motion and interpolate remote copies; Receive relays on
 * the host and applies everywhere. The saw code keeps shared static collections that Reset and
 * RemovePlayer clear. A cached weapon lookup and a muzzle light fade complete the player-side
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ULTRAKILL.Bloodlink.Replays
{
	/// <summary>
	/// Holds the latest value per identity string. A full apply replaces every entry. A partial
	/// apply adds or overwrites entries by key, so entries leave the map only through a full apply.
	/// </summary>
	internal sealed class ReplaySnapshotMap<T>
	{
		private readonly Func<T, string> key;

		/// <summary>
		/// Ordinal comparison, so identities that differ only in letter case are separate entries.
		/// </summary>
		private readonly Dictionary<string, T> values = new Dictionary<string, T>(StringComparer.Ordinal);

		internal ReplaySnapshotMap(Func<T, string> key)
		{
			this.key = key ?? throw new ArgumentNullException("key");
		}

		internal void Apply(IEnumerable<T> changes, bool full)
		{
			// Clearing runs before the null check, so Apply(null, true) still empties the map.
			if (full)
			{
				values.Clear();
			}
			if (changes == null)
			{
				return;
			}
			foreach (T change in changes)
			{
				string id = key(change);
				// A missing identity throws partway through, and changes earlier in the same
				// sequence stay applied.
				if (string.IsNullOrEmpty(id))
				{
					throw new ArgumentException("Replay object identity is missing.");
				}
				// When two changes in one batch share an identity, the later one wins.
				values[id] = change;
			}
		}

		internal T[] Snapshot()
		{
			// Returns a new array, in whatever order the dictionary enumerates its values.
			return values.Values.ToArray();
		}
	}
	[HarmonyPatch]
	internal static class ReplaySpawnPatch
	{
		/// <summary>
		/// Harmony attaches the one postfix below to the OnEnable or Start of each listed game
		/// type.
		/// </summary>
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return AccessTools.Method(typeof(EnemyIdentifier), "OnEnable");
			yield return AccessTools.Method(typeof(Projectile), "OnEnable");
			yield return AccessTools.Method(typeof(Bloodsplatter), "OnEnable");
			yield return AccessTools.Method(typeof(Explosion), "Start");
			yield return AccessTools.Method(typeof(Coin), "Start");
			yield return AccessTools.Method(typeof(Nail), "Start");
			yield return AccessTools.Method(typeof(Chainsaw), "Start");
			yield return AccessTools.Method(typeof(Grenade), "Start");
			yield return AccessTools.Method(typeof(Cannonball), "Start");
			yield return AccessTools.Method(typeof(GasolineProjectile), "Start");
		}

		/// <summary>
		/// Harmony binds __instance to the patched object; typing it as Component lets one postfix
		/// serve every listed type. Nothing happens when no plugin instance exists.
		/// </summary>
		private static void Postfix(Component __instance)
		{
			ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance?.TrackReplaySpawn(__instance);
		}
	}
	/// <summary>
	/// Records one undo action per owner object and runs them later, newest first.
	/// </summary>
	internal sealed class ReplayStateScope
	{
		private readonly HashSet<object> captured = new HashSet<object>();

		private readonly List<Action> restorations = new List<Action>();

		internal void Remember(object owner, Action restore)
		{
			if (owner == null)
			{
				throw new ArgumentNullException("owner");
			}
			if (restore == null)
			{
				throw new ArgumentNullException("restore");
			}
			// Only the first Remember for an owner is kept, so Restore returns that owner to the
			// earliest captured state.
			if (captured.Add(owner))
			{
				restorations.Add(restore);
			}
		}

		internal void Restore(Action<Exception> report)
		{
			// Copying and clearing first leaves the scope empty and reusable even if an action
			// throws. Remember calls made during restoration land in the fresh list and are not
			// run in this pass.
			Action[] pending = restorations.ToArray();
			restorations.Clear();
			captured.Clear();
			// A throwing action is passed to report, or ignored when report is null, and the
			// remaining actions still run.
			for (int index = pending.Length - 1; index >= 0; index--)
			{
				try
				{
					pending[index]();
				}
				catch (Exception obj)
				{
					if (report != null)
					{
						report(obj);
					}
				}
			}
		}
	}
	internal static class ReplayTimeline
	{
		/// <summary>
		/// Maps a global time to a segment index and an offset inside it. Example: durations {2, 3}
		/// and time 4; 4 is not below 2, so remaining becomes 2, which is below 3, giving index 1
		/// and local 2.
		/// </summary>
		internal static int Locate(IReadOnlyList<float> durations, float time, out float local)
		{
			if (durations == null || durations.Count == 0)
			{
				throw new ArgumentException("No replay segments.");
			}
			if (float.IsNaN(time) || float.IsInfinity(time))
			{
				throw new ArgumentOutOfRangeException("time");
			}
			// Negative times map to the start of the first segment.
			float remaining = Math.Max(0f, time);
			for (int i = 0; i < durations.Count; i++)
			{
				float duration = durations[i];
				if (float.IsNaN(duration) || float.IsInfinity(duration) || duration < 0f)
				{
					throw new ArgumentException("Invalid segment duration.");
				}
				// The last segment absorbs any overflow: time 10 with {2, 3} gives index 1 and
				// local clamped to 3. A zero-length segment is skipped unless it is last.
				if (remaining < duration || i == durations.Count - 1)
				{
					local = Math.Min(remaining, duration);
					return i;
				}
				remaining -= duration;
			}
			// Not reached, because the loop always returns at the last index of a non-empty list.
			throw new InvalidOperationException();
		}
	}
	internal static class ReplayTiming
	{
		/// <summary>
		/// Returns the advanced clock clamped to [0, duration]. Example: clock 1, elapsed 0.5,
		/// speed 2 and duration 1.8 gives 1 + 1 = 2, which is capped to 1.8.
		/// </summary>
		internal static float Advance(float clock, float elapsed, float playbackSpeed, float duration)
		{
			if (float.IsNaN(clock) || float.IsInfinity(clock))
			{
				clock = 0f;
			}
			if (float.IsNaN(duration) || float.IsInfinity(duration))
			{
				// A non-finite duration falls back to the clock, so the clock cannot move forward.
				duration = clock;
			}
			duration = Math.Max(0f, duration);
			clock = Math.Max(0f, Math.Min(clock, duration));
			// Zero, negative or non-finite elapsed time or speed only clamps the clock, so there
			// is no reverse playback.
			if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed <= 0f)
			{
				return clock;
			}
			if (float.IsNaN(playbackSpeed) || float.IsInfinity(playbackSpeed) || playbackSpeed <= 0f)
			{
				return clock;
			}
			// Computed in double, then narrowed back to float.
			return (float)Math.Min((double)duration, (double)clock + (double)elapsed * (double)playbackSpeed);
		}
	}
}
namespace ULTRAKILL.Bloodlink.Players
{
	/// <summary>
	/// Moves a visual-only object under constant gravity and spin, then destroys it when its
	/// lifetime runs out.
	/// </summary>
	internal sealed class CosmeticProjectileFlight : MonoBehaviour
	{
		private Vector3 velocity;

		private Vector3 gravity;

		private Vector3 angularVelocity;

		private float remaining = 5f;

		public void Initialize(Vector3 initialVelocity, Vector3 gravityAcceleration, Vector3 initialAngularVelocity, float lifetime = 5f)
		{
			velocity = initialVelocity;
			gravity = gravityAcceleration;
			angularVelocity = initialAngularVelocity;
			// Lifetime is clamped to the range 0.1 to 10 seconds.
			remaining = Mathf.Clamp(lifetime, 0.1f, 10f);
		}

		private void Update()
		{
			// Each step is capped at 0.05 s. A 0.2 s frame therefore advances the flight and the
			// lifetime by only 0.05 s, so on slow frames the object lasts longer in real time.
			float step = Mathf.Min(Time.deltaTime, 0.05f);
			// Position moves with the velocity from before this step's gravity is added.
			base.transform.position += velocity * step;
			velocity += gravity * step;
			// Angular velocity is in radians per second; 57.29578 (180/π) converts it to the
			// degrees that Transform.Rotate expects, applied about world axes.
			base.transform.Rotate(angularVelocity * 57.29578f * step, Space.World);
			remaining -= step;
			if (remaining <= 0f)
			{
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}
	}
	internal static class PlayerBloodEffects
	{
		internal static void Spawn(Vector3 position, Vector3 direction)
		{
			// Blood is skipped only when preferences exist and the setting is off; with no
			// PrefsManager, blood still spawns.
			if (MonoSingleton<PrefsManager>.TryGetInstance(out var prefs) && !prefs.GetBoolLocal("bloodEnabled", false))
			{
				return;
			}
			if (!MonoSingleton<BloodsplatterManager>.TryGetInstance(out var bloodsplatterManager))
			{
				return;
			}
			GameObject gore = bloodsplatterManager.GetGore(GoreType.Body, false, false, false, null, true);
			if (!(gore == null))
			{
				// A direction with squared length at or below 0.01 (length 0.1) is replaced by up,
				// so LookRotation never gets a near-zero vector.
				gore.transform.SetPositionAndRotation(position, Quaternion.LookRotation((direction.sqrMagnitude > 0.01f) ? direction : Vector3.up));
				Bloodsplatter component = gore.GetComponent<Bloodsplatter>();
				if (component != null)
				{
					// The splatter is given no health amount and no enemy owner.
					component.hpAmount = 0;
					component.eid = null;
					component.fromExplosion = true;
				}
			}
		}
	}
	internal static class PlayerSawSync
	{
		/// <summary>
		/// Local is a saw owned by this client. State is its last sent motion, and Next is the
		/// unscaled time when the next update is due.
		/// </summary>
		private sealed class Local
		{
			internal Component Source;

			internal Rigidbody Body;

			internal Networking.SawMotionState State;

			internal float Next;
		}

		/// <summary>
		/// Remote is a saw shown for another player. From and FromRotation are the interpolation
		/// start, Received is when the last state was accepted, and NextPrepare throttles creation
		/// of the visual.
		/// </summary>
		private sealed class Remote
		{
			internal Networking.SawMotionState State;

			internal GameObject Root;

			internal Vector3 From;

			internal Quaternion FromRotation;

			internal float Received;

			internal float NextPrepare;
		}

		private static readonly List<Local> locals = new List<Local>();

		/// <summary>
		/// Keyed by Key(state), which combines owner and saw id.
		/// </summary>
		private static readonly Dictionary<ulong, Remote> remotes = new Dictionary<ulong, Remote>();

		/// <summary>
		/// One ledger per owner; any state its Accept rejects is dropped before relay or display.
		/// </summary>
		private static readonly Dictionary<uint, Networking.SawMotionLedger> ledgers = new Dictionary<uint, Networking.SawMotionLedger>();

		private static readonly List<ulong> expired = new List<ulong>();

		private static readonly Networking.WeaponFireRateLimiter receiveRate = new Networking.WeaponFireRateLimiter(256f, 512f);

		private static uint nextId;

		private static ULTRAKILL.Bloodlink.Core.BloodlinkPlugin Plugin => ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;

		/// <summary>
		/// Owner fills the upper 32 bits and Id the lower 32, so ids from different owners never
		/// collide. Example: owner 2 and id 5 give 0x0000000200000005.
		/// </summary>
		private static ulong Key(Networking.SawMotionState state)
		{
			return ((ulong)state.Owner << 32) | state.Id;
		}

		internal static void Register(Component source, Rigidbody body, GameObject sourceWeapon, byte kind)
		{
			ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin = Plugin;
			// At most 64 local saws are tracked; further saws are not synchronised.
			if (!(plugin == null) && plugin.IsConnected && !(source == null) && !(body == null) && locals.Count < 64)
			{
				GunControl instance = MonoSingleton<GunControl>.Instance;
				// Only saws whose source weapon is the currently equipped weapon are registered.
				if (!(instance == null) && !(sourceWeapon == null) && !(sourceWeapon != instance.currentWeapon))
				{
					foreach (Local local in locals)
					{
						if (local.Source == source)
						{
							return;
						}
					}
					// The id wraps around and skips 0, so a registered saw never gets id 0.
					if ((nextId += 1u) == 0)
					{
						nextId = 1u;
					}
					Networking.SawMotionState state = new Networking.SawMotionState
					{
						Owner = plugin.Network.LocalPlayerId,
						Id = nextId,
						Sequence = 1u,
						Kind = kind,
						Variation = plugin.Network.CurrentWeaponVariation,
						Position = source.transform.position,
						Rotation = source.transform.rotation,
						Velocity = body.velocity
					};
					locals.Add(new Local
					{
						Source = source,
						Body = body,
						State = state,
						Next = Time.unscaledTime + 0.05f
					});
					Send(state);
				}
			}
		}

		private static void Send(Networking.SawMotionState state)
		{
			Networking.NetworkService network = Plugin.Network;
			// A host with no other players sends nothing.
			if (network.Players.Count <= 1 && network.IsHost)
			{
				return;
			}
			byte[] payload = Networking.SawMotionCodec.Encode(state);
			if (network.IsHost)
			{
				// Phase 1 updates go unreliable, since each received state overwrites the previous
				// one. Other phases go reliable.
				if (state.Phase == 1)
				{
					network.BroadcastUnreliable(Networking.MessageType.PlayerSawMotion, payload);
				}
				else
				{
					network.BroadcastReliable(Networking.MessageType.PlayerSawMotion, payload);
				}
			}
			else if (state.Phase == 1)
			{
				network.SendUnreliableToHost(Networking.MessageType.PlayerSawMotion, payload);
			}
			else
			{
				network.SendToHost(Networking.MessageType.PlayerSawMotion, payload);
			}
		}

		internal static void Receive(uint sender, byte[] payload)
		{
			ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin = Plugin;
			if (!(plugin == null) && plugin.IsConnected)
			{
				Networking.SawMotionState sawMotionState = Networking.SawMotionCodec.Decode(payload);
				Networking.NetworkService network = plugin.Network;
				if (network.IsHost)
				{
					// The host overwrites the claimed owner with the real sender, so one client
					// cannot post states for another.
					sawMotionState.Owner = sender;
					if (sender == 0 || !network.Players.TryGetValue(sender, out var senderSnapshot) || !receiveRate.TryAccept(sender, Time.unscaledTime))
					{
						return;
					}
					// A phase 0 state needs a player snapshot under 1 s old, nonzero health, and a
					// position within 10 units of the sender (100 = 10²).
					if (sawMotionState.Phase == 0 && (!network.HasFreshPlayerSnapshot(sender, 1f) || senderSnapshot.Health == 0 || (sawMotionState.Position - senderSnapshot.Position).sqrMagnitude > 100f))
					{
						return;
					}
				}
				else if (sender != 1 || sawMotionState.Owner == network.LocalPlayerId || !network.Players.ContainsKey(sawMotionState.Owner))
				{
					return;
				}
				if (!ledgers.TryGetValue(sawMotionState.Owner, out var ledger))
				{
					ledgers[sawMotionState.Owner] = ledger = new Networking.SawMotionLedger();
				}
				// The ledger check runs before the relay, so rejected states are never
				// rebroadcast.
				if (!ledger.Accept(sawMotionState))
				{
					return;
				}
				if (network.IsHost)
				{
					byte[] payload2 = Networking.SawMotionCodec.Encode(sawMotionState);
					if (sawMotionState.Phase == 1)
					{
						network.BroadcastUnreliable(Networking.MessageType.PlayerSawMotion, payload2);
					}
					else
					{
						network.BroadcastReliable(Networking.MessageType.PlayerSawMotion, payload2);
					}
				}
				ulong key = Key(sawMotionState);
				// Phase 2 ends a saw: its visual is destroyed and its entry removed.
				if (sawMotionState.Phase == 2)
				{
					if (remotes.TryGetValue(key, out var removed) && removed.Root != null)
					{
						UnityEngine.Object.Destroy(removed.Root);
					}
					remotes.Remove(key);
					return;
				}
				if (!remotes.TryGetValue(key, out var remote))
				{
					remotes[key] = remote = new Remote();
				}
				// Interpolation starts from the pose currently shown if a visual exists; otherwise
				// it starts at the new state, so nothing sweeps in from the origin.
				remote.From = ((remote.Root != null) ? remote.Root.transform.position : sawMotionState.Position);
				remote.FromRotation = ((remote.Root != null) ? remote.Root.transform.rotation : sawMotionState.Rotation);
				remote.State = sawMotionState;
				remote.Received = Time.unscaledTime;
			}
		}

		internal static void Update()
		{
			ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin = Plugin;
			if (plugin == null || !plugin.IsConnected)
			{
				// After a disconnect, all state is cleared once; later calls with nothing tracked
				// do nothing.
				if (locals.Count != 0 || remotes.Count != 0)
				{
					Reset();
				}
				return;
			}
			// Iterating backwards lets RemoveAt run without skipping entries.
			for (int num = locals.Count - 1; num >= 0; num--)
			{
				Local local = locals[num];
				Networking.SawMotionState state = local.State;
				bool sourceGone = local.Source == null || local.Body == null || !local.Source.gameObject.activeInHierarchy;
				// An update goes out when the saw is gone or its 0.05 s interval has elapsed, so
				// at most about 20 updates per second.
				if (sourceGone || !(Time.unscaledTime < local.Next))
				{
					// The sequence wraps around and skips 0.
					state.Sequence++;
					if (state.Sequence == 0)
					{
						state.Sequence = 1u;
					}
					// A gone saw sends one final phase 2 message with its last known pose and is
					// then dropped from locals.
					state.Phase = (byte)((!sourceGone) ? 1 : 2);
					if (!sourceGone)
					{
						state.Position = local.Source.transform.position;
						state.Rotation = local.Source.transform.rotation;
						state.Velocity = local.Body.velocity;
					}
					Send(state);
					local.Next = Time.unscaledTime + 0.05f;
					if (sourceGone)
					{
						locals.RemoveAt(num);
					}
				}
			}
			expired.Clear();
			foreach (KeyValuePair<ulong, Remote> remote in remotes)
			{
				Remote value = remote.Value;
				Networking.SawMotionState state2 = value.State;
				// A remote expires after 2 s without an accepted state, or when its owner leaves
				// the player list.
				if (Time.unscaledTime - value.Received > 2f || !plugin.Network.Players.ContainsKey(state2.Owner))
				{
					if (value.Root != null)
					{
						UnityEngine.Object.Destroy(value.Root);
					}
					expired.Add(remote.Key);
					continue;
				}
				// While creating the visual returns null, creation is retried at most every 0.2 s.
				if (value.Root == null && Time.unscaledTime >= value.NextPrepare)
				{
					value.NextPrepare = Time.unscaledTime + 0.2f;
					value.Root = plugin.CreateRemoteSawVisual(state2.Owner, state2.Kind, state2.Variation, state2.Position, state2.Rotation);
				}
				if (!(value.Root == null))
				{
					// The blend runs over 0.05 s, matching the send interval. A jump of more than
					// 20 units (400 = 20²) snaps straight to the new pose.
					float blend = Mathf.Clamp01((Time.unscaledTime - value.Received) / 0.05f);
					if ((state2.Position - value.From).sqrMagnitude > 400f)
					{
						blend = 1f;
					}
					value.Root.transform.SetPositionAndRotation(Vector3.Lerp(value.From, state2.Position, blend), Quaternion.Slerp(value.FromRotation, state2.Rotation, blend));
				}
			}
			foreach (ulong item in expired)
			{
				remotes.Remove(item);
			}
		}

		/// <summary>
		/// On the host, sends one player a phase 0 baseline for every live local saw and every
		/// known remote saw.
		/// </summary>
		internal static void SendCurrent(uint player)
		{
			if (!(Plugin == null) && Plugin.IsHost)
			{
				foreach (Local local in locals)
				{
					if (!(local.Source == null))
					{
						SendBaseline(player, local.State);
					}
				}
				foreach (Remote value in remotes.Values)
				{
					SendBaseline(player, value.State);
				}
			}
		}

		private static void SendBaseline(uint player, Networking.SawMotionState source)
		{
			// Works on a copy, so the stored state keeps its phase.
			Networking.SawMotionState sawMotionState = source.Copy();
			sawMotionState.Phase = 0;
			Plugin.Network.SendToPlayer(player, Networking.MessageType.PlayerSawMotion, Networking.SawMotionCodec.Encode(sawMotionState));
		}

		internal static void RemovePlayer(uint player)
		{
			ledgers.Remove(player);
			receiveRate.Remove(player);
			// The expired list serves as scratch space, because removing from a dictionary while
			// enumerating it throws.
			expired.Clear();
			foreach (KeyValuePair<ulong, Remote> remote in remotes)
			{
				if (remote.Value.State.Owner == player)
				{
					if (remote.Value.Root != null)
					{
						UnityEngine.Object.Destroy(remote.Value.Root);
					}
					expired.Add(remote.Key);
				}
			}
			foreach (ulong item in expired)
			{
				remotes.Remove(item);
			}
		}

		internal static void Reset()
		{
			foreach (Remote value in remotes.Values)
			{
				if (value.Root != null)
				{
					UnityEngine.Object.Destroy(value.Root);
				}
			}
			remotes.Clear();
			locals.Clear();
			ledgers.Clear();
			expired.Clear();
			receiveRate.Clear();
			// Resetting nextId means the next registered saw gets id 1 again.
			nextId = 0u;
		}
	}
	[HarmonyPatch(typeof(Chainsaw), "Start")]
	internal static class PlayerChainsawMotionPatch
	{
		private static void Postfix(Chainsaw __instance)
		{
			// Chainsaws register with kind 3.
			PlayerSawSync.Register(__instance, __instance.rb, __instance.sourceWeapon, 3);
		}
	}
	internal static class PlayerWeaponResources
	{
		private static class Cache<T> where T : Component
		{
			internal static float NextSearch;

			internal static readonly Dictionary<int, T> Values = new Dictionary<int, T>();
		}

		internal static T Find<T>(byte variation, bool alternate = false) where T : Component
		{
			// Alternate versions are offset by 256; for example, variation 2 alternate gives key
			// 258.
			int key = variation + (alternate ? 256 : 0);
			if (Cache<T>.Values.TryGetValue(key, out var value) && value != null)
			{
				return value;
			}
			// A full search runs at most once per second per component type; cache misses in
			// between return null.
			if (Time.unscaledTime < Cache<T>.NextSearch)
			{
				return null;
			}
			Cache<T>.NextSearch = Time.unscaledTime + 1f;
			T[] found = Resources.FindObjectsOfTypeAll<T>();
			for (int index = 0; index < found.Length; index++)
			{
				T weapon = found[index];
				// Weapons under a RemotePlayerVisual are skipped, so copies belonging to remote
				// players are never returned.
				if (weapon == null || weapon.GetComponentInParent<RemotePlayerVisual>(true) != null)
				{
					continue;
				}
				int weaponVariation;
				bool altVersion;
				if (weapon is Revolver revolver)
				{
					weaponVariation = revolver.gunVariation;
					altVersion = revolver.altVersion;
				}
				else if (weapon is Nailgun nailgun)
				{
					weaponVariation = nailgun.variation;
					altVersion = nailgun.altVersion;
				}
				else if (weapon is Shotgun shotgun)
				{
					weaponVariation = shotgun.variation;
					altVersion = false;
				}
				else if (weapon is RocketLauncher rocketLauncher)
				{
					weaponVariation = rocketLauncher.variation;
					altVersion = false;
				}
				else
				{
					if (!(weapon is Railcannon railcannon))
					{
						continue;
					}
					weaponVariation = railcannon.variation;
					altVersion = false;
				}
				// Only variations 0 to 7 are cached. A later object with the same key overwrites
				// an earlier one.
				if (weaponVariation >= 0 && weaponVariation <= 7)
				{
					Cache<T>.Values[weaponVariation + (altVersion ? 256 : 0)] = weapon;
				}
			}
			if (!Cache<T>.Values.TryGetValue(key, out value) || !(value != null))
			{
				return null;
			}
			return value;
		}

		private static void Clear<T>() where T : Component
		{
			Cache<T>.Values.Clear();
			Cache<T>.NextSearch = 0f;
		}

		/// <summary>
		/// Empties the five weapon caches and allows an immediate new search.
		/// </summary>
		internal static void Reset()
		{
			Clear<Revolver>();
			Clear<Shotgun>();
			Clear<Nailgun>();
			Clear<RocketLauncher>();
			Clear<Railcannon>();
		}
	}
	/// <summary>
	/// Fades every child light from its starting intensity to zero, then switches the lights and
	/// the component off.
	/// </summary>
	internal sealed class RemoteMuzzleLightFade : MonoBehaviour
	{
		private Light[] lights;

		private float[] intensities;

		private float age;

		private void Awake()
		{
			lights = GetComponentsInChildren<Light>(true);
			intensities = new float[lights.Length];
			for (int i = 0; i < lights.Length; i++)
			{
				intensities[i] = lights[i].intensity;
			}
		}

		private void Update()
		{
			age += Time.deltaTime;
			// Linear fade to zero over 0.08 s; for example, at age 0.04 s the lights are at half
			// intensity.
			float fade = Mathf.Clamp01(1f - age / 0.08f);
			for (int i = 0; i < lights.Length; i++)
			{
				if (lights[i] != null)
				{
					lights[i].intensity = intensities[i] * fade;
					if (fade == 0f)
					{
						lights[i].enabled = false;
					}
				}
			}
			if (fade == 0f)
			{
				base.enabled = false;
			}
		}
	}
}
