// Stand-in for the helper library (R2API): language tokens, prefab copies, the stat hook, network attribute.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
	public static class LanguageAPI
	{
		internal static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
		public static void Add(string key, string value) => Strings[key] = value;
	}

	/// <summary>
	/// InstantiateClone ignores registerNetwork, so the clone is never registered here. R2API
	/// registers the clone as a networked prefab when the argument is true.
	/// </summary>
	public static class PrefabAPI
	{
		/// <summary>A prefab copy (not live) with the given name.</summary>
		public static GameObject InstantiateClone(GameObject original, string name, bool registerNetwork) => GameObject.Copy(original, false, name);
	}

	public static class RecalculateStatsAPI
	{
		public class StatHookEventArgs
		{
			public float moveSpeedMultAdd, armorAdd, damageMultAdd;
		}
		public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
		public static event StatHookEventHandler GetStatCoefficients;
		// Raised by CharacterBody.RecalculateStats.
		internal static StatHookEventArgs Raise(CharacterBody body)
		{
			var args = new StatHookEventArgs();
			GetStatCoefficients?.Invoke(body, args);
			return args;
		}
	}
}

namespace R2API.Utils
{
	public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
	public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
	public sealed class NetworkCompatibility : Attribute
	{
		public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
	}
}
