/*
 * Copies a type and the types nested in it into a dynamic module in stages that share one static
 * map from original members to their builders. CloneType defines the nested types; the Populate
 * methods define fields, constructors and methods with mapped signatures and parse each body;
 * ReplaceMethodTokens turns tokens into members; RemoveAt cuts instructions; EmitTypeHelper and
 * CreateType write and finish the types. Initialize must run first, and a token maps to a clone
 * only if that member was defined before the token is resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

/// <summary>
/// Clones types into a dynamic assembly, their IL parsed into instructions to cut before emitting.
/// </summary>
public static class InjectionHelper
{
	public class AssemblyHelper
	{
		public Assembly mainAssembly;
		public AssemblyBuilder asmBuilder;
		public ModuleBuilder moduleBuilder;
		public List<TypeHelper> typeHelpers;
	}

	public class TypeHelper
	{
		public AssemblyHelper asmHelper;
		public Type mainType;
		public TypeBuilder typeBuilder;
		public List<TypeHelper> nestedHelpers;
		public List<CtorHelper> ctorHelpers;
		public List<MethodHelper> methodHelpers;
		public List<FieldHelper> fieldHelpers;
	}

	public class MethodHelper
	{
		public TypeHelper declaringTypeHelper;
		public MethodInfo mainMethod;
		public MethodBuilder methodBuilder;
		public List<Instruction> Instructions;
	}

	public class CtorHelper
	{
		public ConstructorInfo mainCtor;
		public ConstructorBuilder ctorBuilder;
		public List<Instruction> Instructions;
	}

	public class FieldHelper
	{
		public FieldInfo mainField;
		public FieldBuilder fieldBuilder;
	}

	public class Instruction
	{
		public OpCode opCode;
		/// <summary>
		/// Byte offset in the original body; Parse uses it to link branches, and nothing updates it
		/// after cuts.
		/// </summary>
		public int offset;
		// A token, member, string, number, or the branch's target Instruction(s).
		public object operand;
	}

	/// <summary>
	/// Members written on the type itself, public or not, instance or static, so each member is
	/// cloned once, by the type that declares it.
	/// </summary>
	const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

	/// <summary>
	/// Keyed by OpCode.Value; a two-byte opcode's key is 0xFE00 | its second byte as a short, which
	/// is how Parse builds it.
	/// </summary>
	static Dictionary<short, OpCode> opCodes;
	/// <summary>
	/// Original type or member to its builder, shared by every helper until Initialize resets it,
	/// so references between separately cloned types map too.
	/// </summary>
	static Dictionary<MemberInfo, MemberInfo> clones;

	public static void Initialize()
	{
		opCodes = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
		clones = new Dictionary<MemberInfo, MemberInfo>();
	}

	static IEnumerable<TypeHelper> Tree(TypeHelper th)
	{
		return new[] { th }.Concat(th.nestedHelpers.SelectMany(Tree));
	}

	/// <summary>
	/// Only a type CloneType registered is swapped for its builder; any other type is returned
	/// unchanged.
	/// </summary>
	static Type Map(Type type)
	{
		MemberInfo clone;
		return clones.TryGetValue(type, out clone) ? (Type)clone : type;
	}

	static Type[] Parameters(MethodBase method)
	{
		return method.GetParameters().Select(p => Map(p.ParameterType)).ToArray();
	}

	/// <summary>
	/// The caller sets th.typeBuilder and the lists first. GetNestedTypes gives direct children
	/// only; the recursion reaches deeper ones, registering the whole tree before any signature is
	/// mapped.
	/// </summary>
	public static void CloneType(TypeHelper th)
	{
		if (!th.mainType.IsNested)
			th.asmHelper.typeHelpers.Add(th);
		clones[th.mainType] = th.typeBuilder;
		foreach (Type nested in th.mainType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
		{
			TypeHelper nestedHelper = new TypeHelper()
			{
				asmHelper = th.asmHelper,
				nestedHelpers = new List<TypeHelper>(),
				ctorHelpers = new List<CtorHelper>(),
				methodHelpers = new List<MethodHelper>(),
				fieldHelpers = new List<FieldHelper>(),
				mainType = nested,
				typeBuilder = th.typeBuilder.DefineNestedType(nested.Name, nested.Attributes, nested.BaseType, nested.GetInterfaces())
			};
			th.nestedHelpers.Add(nestedHelper);
			CloneType(nestedHelper);
		}
	}

	public static void PopulateFields(TypeHelper th)
	{
		foreach (TypeHelper t in Tree(th))
			foreach (FieldInfo field in t.mainType.GetFields(Declared))
			{
				FieldHelper fh = new FieldHelper() { mainField = field, fieldBuilder = t.typeBuilder.DefineField(field.Name, Map(field.FieldType), field.Attributes) };
				t.fieldHelpers.Add(fh);
				clones[field] = fh.fieldBuilder;
			}
	}

	public static void PopulateCtors(TypeHelper th)
	{
		foreach (TypeHelper t in Tree(th))
			foreach (ConstructorInfo ctor in t.mainType.GetConstructors(Declared))
			{
				CtorHelper ch = new CtorHelper()
				{
					mainCtor = ctor,
					ctorBuilder = t.typeBuilder.DefineConstructor(ctor.Attributes, ctor.CallingConvention, Parameters(ctor)),
					Instructions = Parse(ctor.GetMethodBody().GetILAsByteArray())
				};
				t.ctorHelpers.Add(ch);
				clones[ctor] = ch.ctorBuilder;
			}
	}

	public static void PopulateMethods(TypeHelper th)
	{
		foreach (TypeHelper t in Tree(th))
		{
			foreach (MethodInfo method in t.mainType.GetMethods(Declared))
			{
				MethodHelper mh = new MethodHelper()
				{
					declaringTypeHelper = t,
					mainMethod = method,
					methodBuilder = t.typeBuilder.DefineMethod(method.Name, method.Attributes, method.CallingConvention, Map(method.ReturnType), Parameters(method)),
					Instructions = Parse(method.GetMethodBody().GetILAsByteArray())
				};
				t.methodHelpers.Add(mh);
				clones[method] = mh.methodBuilder;
			}
			// Private interface methods need an override, or the type gets no vtable.
			foreach (Type face in t.mainType.GetInterfaces())
			{
				// Example: an iterator such as Shoot compiles to a nested class with private
				// explicit IEnumerator members, which need this override; clones already holds
				// them because the loop above registered every method of this type.
				InterfaceMapping map = t.mainType.GetInterfaceMap(face);
				for (int i = 0; i < map.TargetMethods.Length; i++)
					if (map.TargetMethods[i].DeclaringType == t.mainType)
						t.typeBuilder.DefineMethodOverride((MethodInfo)clones[map.TargetMethods[i]], map.InterfaceMethods[i]);
			}
		}
	}

	/// <summary>
	/// Afterwards operands hold members and strings; Emit calls ResolveTokens again, which then
	/// changes nothing because resolved operands are no longer int.
	/// </summary>
	public static void ReplaceMethodTokens(TypeHelper th)
	{
		foreach (TypeHelper t in Tree(th))
		{
			foreach (MethodHelper mh in t.methodHelpers)
				ResolveTokens(mh.mainMethod.Module, mh.Instructions);
			foreach (CtorHelper ch in t.ctorHelpers)
				ResolveTokens(ch.mainCtor.Module, ch.Instructions);
		}
	}

	// A raw token is resolved in its own module; a member of a cloned type becomes its clone.
	static void ResolveTokens(Module module, List<Instruction> instructions)
	{
		foreach (Instruction ins in instructions)
		{
			// InlineI is a plain constant, as in ldc.i4; every other int left by Parse is a token,
			// since branch offsets were already replaced with Instructions.
			if (!(ins.operand is int token) || ins.opCode.OperandType == OperandType.InlineI)
				continue;
			MemberInfo member, clone;
			if (ins.opCode.OperandType == OperandType.InlineString)
				ins.operand = module.ResolveString(token);
			else
				ins.operand = clones.TryGetValue(member = module.ResolveMember(token), out clone) ? clone : member;
		}
	}

	/// <summary>
	/// Needs Initialize. Each operand is read at the width and sign its OperandType gives, so
	/// Emit's overload writes the same width back.
	/// </summary>
	public static List<Instruction> Parse(byte[] il)
	{
		List<Instruction> instructions = new List<Instruction>();
		int pos = 0;
		while (pos < il.Length)
		{
			Instruction ins = new Instruction() { offset = pos };
			short value = il[pos++];
			// Example: ceq is FE 01, so its key is (short)0xFE01.
			if (value == 0xFE)
				value = (short)(0xFE00 | il[pos++]);
			ins.opCode = opCodes[value];
			switch (ins.opCode.OperandType)
			{
				case OperandType.InlineNone:
					break;
				case OperandType.ShortInlineBrTarget:
				case OperandType.ShortInlineI:
					ins.operand = (sbyte)il[pos++];
					break;
				case OperandType.ShortInlineVar:
					ins.operand = il[pos++];
					break;
				case OperandType.InlineVar:
					ins.operand = BitConverter.ToInt16(il, pos);
					pos += 2;
					break;
				case OperandType.InlineSwitch:
					// A count n, then n four-byte offsets; ToArray reads them before pos moves
					// below, since the lambda captures pos.
					ins.operand = Enumerable.Range(0, BitConverter.ToInt32(il, pos)).Select(i => BitConverter.ToInt32(il, pos + 4 + 4 * i)).ToArray();
					pos += 4 + 4 * ((int[])ins.operand).Length;
					break;
				case OperandType.InlineI8:
					ins.operand = BitConverter.ToInt64(il, pos);
					pos += 8;
					break;
				case OperandType.InlineR:
					ins.operand = BitConverter.ToDouble(il, pos);
					pos += 8;
					break;
				case OperandType.ShortInlineR:
					ins.operand = BitConverter.ToSingle(il, pos);
					pos += 4;
					break;
				default:
					ins.operand = BitConverter.ToInt32(il, pos);
					pos += 4;
					break;
			}
			instructions.Add(ins);
		}
		// A branch target, counted from the end of the branch, becomes the instruction there.
		for (int k = 0; k < instructions.Count; k++)
		{
			Instruction ins = instructions[k];
			// Example: a br.s at offset 10 with operand 5 takes two bytes, so end is 12 and its
			// target is the instruction at 17; First throws if none starts there.
			int end = k + 1 < instructions.Count ? instructions[k + 1].offset : il.Length;
			if (ins.opCode.OperandType == OperandType.InlineSwitch)
				ins.operand = ((int[])ins.operand).Select(o => instructions.First(i => i.offset == end + o)).ToArray();
			else if (ins.opCode.OperandType == OperandType.ShortInlineBrTarget || ins.opCode.OperandType == OperandType.InlineBrTarget)
				ins.operand = instructions.First(i => i.offset == end + Convert.ToInt32(ins.operand));
		}
		return instructions;
	}

	/// <summary>
	/// Cutting a run means calling this k times at one index: removing index 7 four times passes a
	/// branch aimed at 7 on to what was 11. Removing the last instruction throws, as no next one
	/// exists.
	/// </summary>
	public static void RemoveAt(List<Instruction> instructions, int index)
	{
		Instruction removed = instructions[index];
		instructions.RemoveAt(index);
		Instruction next = instructions[index];
		foreach (Instruction ins in instructions)
			if (ins.operand == removed)
				ins.operand = next;
			else if (ins.operand is Instruction[] targets)
				for (int i = 0; i < targets.Length; i++)
					if (targets[i] == removed)
						targets[i] = next;
	}

	public static void EmitTypeHelper(TypeHelper th)
	{
		foreach (TypeHelper t in Tree(th))
		{
			foreach (MethodHelper mh in t.methodHelpers)
				Emit(mh.mainMethod, mh.methodBuilder.GetILGenerator(), mh.Instructions);
			foreach (CtorHelper ch in t.ctorHelpers)
				Emit(ch.mainCtor, ch.ctorBuilder.GetILGenerator(), ch.Instructions);
		}
	}

	/// <summary>
	/// Locals keep their original order, with types mapped, so ldloc and stloc indices still name
	/// the same slots.
	/// </summary>
	static void Emit(MethodBase main, ILGenerator il, List<Instruction> instructions)
	{
		ResolveTokens(main.Module, instructions);
		foreach (LocalVariableInfo local in main.GetMethodBody().LocalVariables)
			il.DeclareLocal(Map(local.LocalType), local.IsPinned);
		// Each instruction's label is marked just before it is emitted, so branches land correctly
		// whatever was cut in between.
		Dictionary<Instruction, Label> labels = instructions.ToDictionary(i => i, i => il.DefineLabel());
		foreach (Instruction ins in instructions)
		{
			il.MarkLabel(labels[ins]);
			// Builders derive from FieldInfo, MethodInfo, ConstructorInfo and Type, so a clone
			// selects the same Emit overload its original would.
			object operand = ins.operand is Instruction target ? labels[target]
				: ins.operand is Instruction[] targets ? targets.Select(t => labels[t]).ToArray()
				: ins.operand;
			// ILGenerator has an Emit overload for each kind of operand.
			if (operand == null)
				il.Emit(ins.opCode);
			else
				il.Emit(ins.opCode, (dynamic)operand);
		}
	}

	/// <summary>
	/// The enclosing type is finished before the types nested in it.
	/// </summary>
	public static void CreateType(TypeHelper th)
	{
		th.typeBuilder.CreateType();
		foreach (TypeHelper nested in th.nestedHelpers)
			CreateType(nested);
	}
}
