/*
 * Hooks HealthComponent.TakeDamageProcess right after the server damage-dealt event call and
 * passes the damaged HealthComponent to InterceptLethalDamage. That method hands a dead,
 * player-controlled AH-64 body to a PilotRecovery on its master. Dispose removes the hook.
 */
using System;
using System.Reflection;
using AH64.Modules.Characters;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine.Networking;

namespace AH64Crew
{
	internal sealed class PilotRecoveryHooks : IDisposable
	{
		private readonly ILHook damageHook;
		internal PilotRecoveryHooks()
		{
			damageHook = new ILHook(typeof(HealthComponent).GetMethod("TakeDamageProcess", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), il =>
			{
				ILCursor c = new ILCursor(il);
				// If the call pattern is not found, construction throws instead of leaving an
				// inactive hook.
				if (!c.TryGotoNext(MoveType.After, i => i.MatchCall<GlobalEventManager>("ServerDamageDealt")))
					throw new InvalidOperationException("AH64 ejection: lethal damage hook location not found.");
				c.Emit(OpCodes.Ldarg_0);
				c.EmitDelegate<Action<HealthComponent>>(InterceptLethalDamage);
			});
			Plugin.Log.LogInfo("Pilot lethal-damage ejection hook installed.");
		}
		private static void InterceptLethalDamage(HealthComponent health)
		{
			// Acts only on the server, only once health reports dead, and only when the ejected
			// prefab exists.
			if (!NetworkServer.active || health.alive || !PilotRecoveryContent.EjectedPrefab) return;
			CharacterBody body = health.body;
			CharacterBody pilot = CharacterBase<AH64.Survivors.AH64Survivor>.instance.bodyPrefab.GetComponent<CharacterBody>();
			if (!body || body.bodyIndex != pilot.bodyIndex || !body.isPlayerControlled || !body.master ||
				!body.master.playerCharacterMasterController) return;
			// The recovery component is added to the master on its first lethal hit if it is not
			// already there.
			PilotRecovery recovery = body.master.GetComponent<PilotRecovery>() ??
				body.master.gameObject.AddComponent<PilotRecovery>();
			recovery.QueueCrash(health);
		}
		public void Dispose() { damageHook?.Dispose(); }
	}
}
