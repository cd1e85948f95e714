/*
 * Turns lethal damage on a player's AH-64 body into a swap to an on-foot body, then lets the
 * player swap back after a countdown. The damage hook calls QueueCrash, which pins the helicopter
 * at 1 health in god mode and sets crashPending. The next server FixedUpdate runs Eject, which
 * moves any gunner and the new on-foot body to a safe spot and starts the timer. While on foot,
 * FixedUpdate counts the timer down and mirrors it into buffs, and a RequestRebuild is carried out
 * on the following tick.
 */
using System;
using AH64.Modules.Characters;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace AH64Crew
{
	// Server-owned body-state machine for one player.
	public sealed class PilotRecovery : MonoBehaviour
	{
		private CharacterMaster master;
		/// <summary>
		/// Holds the body that took lethal damage from QueueCrash until Eject ends, and is always
		/// cleared in Eject's finally.
		/// </summary>
		private CharacterBody crashBody;
		private bool onFoot;
		private bool crashPending;
		private bool rebuildPending;
		/// <summary>
		/// Seconds left before a rebuild is allowed. Eject sets it and FixedUpdate counts it down.
		/// </summary>
		private float remaining;

		private void Awake()
		{
			master = GetComponent<CharacterMaster>();
		}

		internal bool QueueCrash(HealthComponent health)
		{
			// Further lethal hits before Eject runs report success without re-arming the crash.
			if (crashPending) return true;
			// Only the master's current body qualifies, and a player already on foot is refused.
			if (onFoot || !master || master.GetBody() != health.body) return false;
			crashBody = health.body; crashPending = true;
			// Keep the AH-64 alive until it is ejected.
			health.Networkhealth = 1f;
			// God mode stays on until the body is replaced. If ejection fails, Eject turns it off
			// before killing the body.
			health.godMode = true;
			return true;
		}
		internal void RequestRebuild(CharacterBody requester)
		{
			// Only raises a flag; the body swap itself happens in the next server FixedUpdate.
			if (NetworkServer.active && onFoot && !crashPending && remaining <= 0f &&
				requester == master.GetBody() && PilotRecoveryContent.IsEjected(requester) && requester.healthComponent.alive)
				rebuildPending = true;
		}
		private void FixedUpdate()
		{
			if (!NetworkServer.active || !master) return;
			if (crashPending) { Eject(); return; }
			CharacterBody body = master.GetBody();
			// Countdown and rebuild run only while the player is on foot in a living ejected body.
			if (!onFoot || !PilotRecoveryContent.IsEjected(body) || !body.healthComponent.alive) return;
			if (rebuildPending)
			{
				// The flag is cleared before any check, so a request that cannot be honoured is
				// dropped rather than retried.
				rebuildPending = false;
				if (remaining > 0f) return;
				GameObject prefab = CharacterBase<AH64.Survivors.AH64Survivor>.instance.bodyPrefab;
				master.TransformBody(prefab.name);
				CharacterBody rebuilt = master.GetBody();
				// If the swap did not produce the pilot body, onFoot stays true and the player may
				// request again.
				if (rebuilt && rebuilt.bodyIndex == prefab.GetComponent<CharacterBody>().bodyIndex)
				{
					onFoot = false;
					FullHealth(rebuilt);
					Plugin.Log.LogInfo("Pilot rebuilt AH-64.");
				}
				return;
			}
			// The timer pauses whenever no Stage exists. With a 0.02 s step, 50 ticks remove one
			// second.
			if (Stage.instance) remaining = Mathf.Max(0f, remaining - Time.fixedDeltaTime);
			SyncTimer(body);
		}
		private void SyncTimer(CharacterBody body)
		{
			// Rounding up means 0.3 s left still shows one stack, so Countdown reaches 0 on the
			// same tick that Ready becomes 1.
			int seconds = Mathf.CeilToInt(remaining);
			if (body.GetBuffCount(PilotRecoveryContent.Countdown) != seconds)
				body.SetBuffCount(PilotRecoveryContent.Countdown.buffIndex, seconds);
			int ready = remaining <= 0f ? 1 : 0;
			if (body.GetBuffCount(PilotRecoveryContent.Ready) != ready)
				body.SetBuffCount(PilotRecoveryContent.Ready.buffIndex, ready);
		}
		private void Eject()
		{
			// Cleared first so a throw below cannot make every later tick retry the ejection.
			crashPending = false;
			if (!crashBody || master.GetBody() != crashBody) return;
			try
			{
				// The spot is searched around the crash body's feet, sized for the ejected body,
				// before the swap replaces it.
				Vector3? safe = TeleportHelper.FindSafeTeleportDestination(crashBody.footPosition, PilotRecoveryContent.EjectedPrefab.GetComponent<CharacterBody>(), RoR2Application.rng);
				VehicleSeat seat = crashBody.GetComponent<VehicleSeat>();
				// The gunner is read before EjectPassenger so it can still be teleported
				// afterwards.
				CharacterBody gunner = seat ? seat.currentPassengerBody : null;
				if (seat && seat.hasPassenger) seat.EjectPassenger();
				if (safe.HasValue && gunner && gunner.healthComponent.alive)
					TeleportHelper.TeleportBody(gunner, safe.Value, true);
				remaining = PilotRecoveryContent.RebuildSeconds;
				master.TransformBody(PilotRecoveryContent.EjectedPrefab.name);
				CharacterBody ejected = master.GetBody();
				if (!PilotRecoveryContent.IsEjected(ejected))
					throw new InvalidOperationException("Ejected body was not spawned.");
				onFoot = true;
				if (safe.HasValue) TeleportHelper.TeleportBody(ejected, safe.Value, true);
				FullHealth(ejected); SyncTimer(ejected);
				Plugin.Log.LogInfo("Pilot ejected as Commando; rebuild available after 180 seconds alive on foot.");
			}
			catch (Exception ex)
			{
				Plugin.Log.LogError("Pilot ejection failed: " + ex);
				// With no replacement body, the crash body is made mortal and killed so the death
				// proceeds.
				if (crashBody)
				{
					crashBody.healthComponent.godMode = false;
					crashBody.healthComponent.Suicide();
				}
			}
			finally { crashBody = null; }
		}
		private static void FullHealth(CharacterBody body)
		{
			body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
			body.healthComponent.Networkshield = body.healthComponent.fullShield;
		}
	}
}
