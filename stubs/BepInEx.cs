// Stand-in for the mod loader (BepInEx): plug-in base class and attributes, settings file, log.
// A host loads a plug-in as the loader does: new GameObject("BepInEx_Manager").AddComponent(type).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
		public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInDependency : Attribute
	{
		[Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
		/// <summary>
		/// Both constructors drop their arguments, so this stub neither checks nor orders
		/// dependencies. BepInEx keeps the GUID, flags and minimum version, and loads a plug-in
		/// after the plug-ins it depends on.
		/// </summary>
		public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
		public BepInDependency(string guid, string minimumVersion) { }
	}

	public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
	{
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }
		protected BaseUnityPlugin()
		{
			var info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource
	{
		readonly string source;
		public ManualLogSource(string source) { this.source = source; }
		/// <summary>
		/// Lines go straight to the console. BepInEx instead passes each entry to its log
		/// listeners, such as the console and the log file.
		/// </summary>
		public void LogInfo(object data) => Console.WriteLine("[Info   :" + source + "] " + data);
		public void LogError(object data) => Console.WriteLine("[Error  :" + source + "] " + data);
	}
}

namespace BepInEx.Configuration
{
	// Reads "[Section]" and "Key = value" lines of the plug-in's file; a missing file or key gives the default.
	public sealed class ConfigFile
	{
		readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
		public ConfigFile(string path)
		{
			if (!File.Exists(path)) return;
			var section = "";
			foreach (var raw in File.ReadAllLines(path))
			{
				var line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
				else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
					values[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
			}
		}
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
			=> Bind(section, key, defaultValue, new ConfigDescription(description));
		/// <summary>
		/// This stub never writes the file. BepInEx's ConfigFile saves bound entries with their
		/// defaults and creates the file when it is missing.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
		{
			var entry = new ConfigEntry<T>(description.AcceptableValues) { Value = defaultValue };
			if (values.TryGetValue((section, key), out var text))
				entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
			return entry;
		}
	}

	public sealed class ConfigDescription
	{
		public AcceptableValueBase AcceptableValues { get; }
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
	}

	public abstract class AcceptableValueBase
	{
		internal abstract object Clamp(object value);
	}

	public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		readonly T min, max;
		public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
		internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
	}

	public sealed class ConfigEntry<T>
	{
		readonly AcceptableValueBase range;
		T value;
		internal ConfigEntry(AcceptableValueBase range) { this.range = range; }
		public T Value { get => value; set => this.value = range == null ? value : (T)range.Clamp(value); }
	}
}
