// Stand-in for the runtime hooks (MonoMod.RuntimeDetour, MonoMod.Cil), built on Lib.Harmony 2.4.3:
// Hook is a Harmony prefix that runs the hook delegate; ILHook is a Harmony transpiler whose
// instructions are shown to the manipulator as Mono.Cecil instructions. Harmony is reached by
// reflection, as it serves no assembly that a netstandard2.1 library can compile against.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using SRE = System.Reflection.Emit;

namespace MonoMod.RuntimeDetour
{
	// The few Harmony calls used, by reflection: 0Harmony is loaded from the host's folder.
	internal static class Harmony
	{
		static readonly Type harmony = Type.GetType("HarmonyLib.Harmony, 0Harmony", true);
		internal static readonly Type Code = Type.GetType("HarmonyLib.CodeInstruction, 0Harmony", true);
		static readonly object instance = Activator.CreateInstance(harmony, "stand-in.monomod");
		internal static void Patch(MethodBase original, string kind, MethodInfo patch)
		{
			var method = Activator.CreateInstance(Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony", true), patch);
			var patchCall = harmony.GetMethods().Single(m => m.Name == "Patch");
			patchCall.Invoke(instance, patchCall.GetParameters().Select(p => p.Name == "original" ? original : p.Name == kind ? method : null).ToArray());
		}
		internal static void Unpatch(MethodBase original, MethodInfo patch)
			=> harmony.GetMethod("Unpatch", new[] { typeof(MethodBase), typeof(MethodInfo) }).Invoke(instance, new object[] { original, patch });
	}

	// An instruction as the transpiler sees it: Harmony copies the fields of the same names, and keeps
	// the labels and blocks of the instructions it handed in.
	internal sealed class Transpiled
	{
		public SRE.OpCode opcode;
		public object operand;
	}

	public sealed class Hook : IDisposable
	{
		static readonly Dictionary<MethodBase, List<Hook>> hooks = new Dictionary<MethodBase, List<Hook>>();
		[ThreadStatic] static HashSet<MethodBase> bypass;
		readonly MethodBase from;
		readonly Delegate to, orig;

		/// <summary>From now on calls of <paramref name="from"/> run <paramref name="to"/>(orig, self?, args...).</summary>
		public Hook(MethodBase from, Delegate to)
		{
			this.from = from; this.to = to;
			var origType = to.Method.GetParameters()[0].ParameterType;
			var parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
			var call = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(CallPrevious), BindingFlags.Instance | BindingFlags.NonPublic),
				Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
			var returns = origType.GetMethod("Invoke").ReturnType;
			orig = Expression.Lambda(origType, returns == typeof(void) ? (Expression)call : Expression.Convert(call, returns), parameters).Compile();
			if (!hooks.TryGetValue(from, out var list))
			{
				hooks[from] = list = new List<Hook>();
				Harmony.Patch(from, "prefix", Prefixer(from));
			}
			list.Add(this);
		}

		// orig: the hook added before this one, else the unhooked method.
		object CallPrevious(object[] args)
		{
			var list = hooks[from];
			var index = list.IndexOf(this);
			if (index > 0) return list[index - 1].Run(args);
			(bypass ??= new HashSet<MethodBase>()).Add(from);
			var self = from.IsStatic ? null : args[0];
			try { return from.Invoke(self, from.IsStatic ? args : args.Skip(1).ToArray()); }
			catch (TargetInvocationException e) { throw e.InnerException; }
		}
		object Run(object[] args)
		{
			try { return to.DynamicInvoke(new object[] { orig }.Concat(args).ToArray()); }
			catch (TargetInvocationException e) { throw e.InnerException; }
		}
		static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod, ref object __result)
		{
			if (bypass != null && bypass.Remove(__originalMethod) || !hooks.TryGetValue(__originalMethod, out var list)) return true;
			__result = list[list.Count - 1].Run(__originalMethod.IsStatic ? __args : new[] { __instance }.Concat(__args).ToArray());
			return false;
		}
		static bool PrefixVoid(object __instance, object[] __args, MethodBase __originalMethod)
		{
			object ignored = null;
			return Prefix(__instance, __args, __originalMethod, ref ignored);
		}

		public void Dispose()
		{
			if (!hooks.TryGetValue(from, out var list) || !list.Remove(this) || list.Count > 0) return;
			hooks.Remove(from);
			Harmony.Unpatch(from, Prefixer(from));
		}
		static MethodInfo Prefixer(MethodBase from)
			=> typeof(Hook).GetMethod(((MethodInfo)from).ReturnType == typeof(void) ? nameof(PrefixVoid) : nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic);
	}

	public sealed class ILHook : IDisposable
	{
		static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new Dictionary<MethodBase, ILContext.Manipulator>();
		readonly MethodBase method;
		readonly MethodInfo transpiler = typeof(ILHook).GetMethod(nameof(Transpile), BindingFlags.Static | BindingFlags.NonPublic);

		/// <summary>The manipulator edits the method's instructions; the edited method runs from now on.</summary>
		public ILHook(MethodBase method, ILContext.Manipulator manipulator)
		{
			this.method = method;
			// Only one manipulator is kept per method, so a later ILHook on the same method takes
			// the place of the earlier one's. MonoMod applies each ILHook on a method in turn.
			manipulators[method] = manipulator;
			Harmony.Patch(method, "transpiler", transpiler);
		}
		static IEnumerable<Transpiled> Transpile(IEnumerable<Transpiled> instructions, MethodBase original)
		{
			var context = new ILContext(instructions);
			manipulators[original](context);
			return context.Result();
		}
		public void Dispose()
		{
			manipulators.Remove(method);
			Harmony.Unpatch(method, transpiler);
		}
	}
}

namespace MonoMod.Cil
{
	public enum MoveType { Before, After, AfterLabel }

	public sealed class ILContext
	{
		public delegate void Manipulator(ILContext il);
		static readonly Dictionary<string, OpCode> cecil = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Name);
		static readonly Dictionary<string, SRE.OpCode> runtime = typeof(SRE.OpCodes).GetFields().Select(f => (SRE.OpCode)f.GetValue(null)).ToDictionary(o => o.Name);
		internal readonly List<Instruction> Instrs = new List<Instruction>();
		readonly Dictionary<Instruction, Transpiled> code = new Dictionary<Instruction, Transpiled>();

		internal ILContext(IEnumerable<Transpiled> instructions)
		{
			foreach (var ci in instructions) Add(Instrs.Count, ToCecil(ci.opcode.Name, ci.operand), ci);
		}
		internal static Instruction ToCecil(string opcode, object operand)
		{
			var i = Instruction.Create(OpCodes.Nop);
			i.OpCode = cecil[opcode]; i.Operand = operand;
			return i;
		}
		internal void Add(int index, Instruction instruction, Transpiled ci)
		{
			Instrs.Insert(index, instruction);
			code[instruction] = ci ?? new Transpiled { opcode = runtime[instruction.OpCode.Name], operand = instruction.Operand };
		}
		internal List<Transpiled> Result() => Instrs.Select(i => code[i]).ToList();
	}

	public sealed class ILCursor
	{
		readonly ILContext context;
		public int Index { get; set; }
		public ILCursor(ILContext context) { this.context = context; }

		public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
		{
			var list = context.Instrs;
			for (var start = Index; start + predicates.Length <= list.Count; start++)
				if (predicates.Select((p, k) => p(list[start + k])).All(x => x))
				{
					// AfterLabel lands where Before does. Labels stay on the matched instruction,
					// so branches to it skip anything emitted here, whereas MonoMod's AfterLabel
					// moves those labels onto the emitted code.
					Index = moveType == MoveType.After ? start + predicates.Length : start;
					return true;
				}
			return false;
		}
		/// <summary>
		/// This takes only an opcode, so it can emit only instructions without an operand.
		/// MonoMod's ILCursor also has Emit overloads that take an operand.
		/// </summary>
		public ILCursor Emit(OpCode opcode)
		{
			context.Add(Index++, ILContext.ToCecil(opcode.Name, null), null);
			return this;
		}
		public ILCursor EmitDelegate<T>(T callback) where T : Delegate
		{
			var operand = callback.Target == null ? callback.Method : Harmony.Code.GetField("operand")
				.GetValue(Harmony.Code.GetMethod("CallClosure").MakeGenericMethod(typeof(T)).Invoke(null, new object[] { callback }));
			context.Add(Index++, ILContext.ToCecil("call", operand), null);
			return this;
		}
	}

	public static class ILPatternMatchingExt
	{
		public static bool MatchCall<T>(this Instruction instr, string name)
			=> instr.OpCode.Code == Mono.Cecil.Cil.Code.Call && instr.Operand is MethodBase m && m.DeclaringType == typeof(T) && m.Name == name;
	}
}
