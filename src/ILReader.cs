/*
 * Decodes the raw IL bytes of a reflected method into a sequence of typed instruction objects, and
 * can print them as an assembler-like listing. A static constructor fills two lookup tables from
 * the public OpCodes fields. Next reads an opcode byte, or the 0xFE prefix and a second byte, and
 * looks it up in those tables. It then reads the operand that the opcode's OperandType calls for
 * and wraps it in the matching instruction class. The enumerator and ToString both drive Next over
 * one shared read position. Field and method operands are resolved against the method's module
 * when their instruction is built, and other token operands stay raw.
 */
using System;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Collections.Generic;

namespace CSharp
{
    public class ILReader : IEnumerable<ILInstruction>
    {
        /// <summary>
        /// Empty when the method has no body, so enumeration then yields nothing.
        /// </summary>
        private byte[] byteArray; //raw IL code as a byte array
        /// <summary>
        /// Offset of the next unread byte. Every Read helper advances it past what it returns, and
        /// Next takes its value on entry as the instruction's offset.
        /// </summary>
        private int position; //points to the internal position in byteArray
        /// <summary>
        /// Passed to every instruction so that operand tokens can be resolved in this method's
        /// module.
        /// </summary>
        private MethodBase enclosingMethod; //method we are reading IL code from

        /// <summary>
        /// Runs once before first use and indexes every public static OpCodes field by its encoded
        /// value, so Next finds an opcode with one array access.
        /// </summary>
        static ILReader()
        {
            oneByteOpCodes = new OpCode[0x100]; // 256
            twoByteOpCodes = new OpCode[0x100]; // 256
            foreach (FieldInfo fi in typeof(OpCodes).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                OpCode op = (OpCode)fi.GetValue(null);
                // OpCode.Value is a short, so two-byte values such as 0xFE01 are negative. The
                // ushort cast makes them compare as 0xFE01.
                ushort value = (ushort)op.Value;
                // Values below 0x100 are single-byte opcodes and are indexed directly.
                if (value < 0x100)
                {
                    oneByteOpCodes[value] = op;
                }
                else if ((value & 0xff00) == 0xfe00)
                {
                    // Only the low byte is kept because the table implies the 0xFE prefix, so
                    // 0xFE01 lands at index 0x01. Values with any other high byte are not stored.
                    twoByteOpCodes[value & 0xff] = op;
                }
            }
        }
        /// <summary>
        /// Slots with no matching opcode keep the default OpCode value.
        /// </summary>
        private static OpCode[] oneByteOpCodes;
        private static OpCode[] twoByteOpCodes;

        public ILReader(MethodBase enclosingMethod)
        {
            this.enclosingMethod = enclosingMethod;
            MethodBody mb = enclosingMethod.GetMethodBody();
            byteArray = mb == null ? new byte[] { } : mb.GetILAsByteArray(); // native code and runtime imports have no MethodBody
            position = 0;
        }

        /// <summary>
        /// Builds ILAsm-style text: a header from the method's modifiers, return type, name and
        /// parameters, then .maxstack, .locals and one tab-indented line per decoded instruction
        /// inside braces.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // method header
            sb.Append(".method ");
            // Only two access words are produced, so any method that is not private prints as
            // public.
            sb.Append(enclosingMethod.IsPrivate ? "private " : "public ");
            sb.Append(enclosingMethod.IsHideBySig ? "hidebysig " : "");
            sb.Append(enclosingMethod.IsStatic ? "static " : "instance ");
            // A constructor has no return type, and prints as Void.
            sb.Append((enclosingMethod is MethodInfo ? ((MethodInfo)enclosingMethod).ReturnType : typeof(void)).Name);
            sb.Append(' ');
            sb.Append(enclosingMethod.Name);
            sb.Append('(');

            // arguments
            ParameterInfo[] pi = enclosingMethod.GetParameters();
            // Parameters are joined with a bare comma and no space, and each one prints through
            // ParameterInfo.ToString.
            for (int i = 0; i < pi.Length; i++)
            {
                sb.Append(pi[i]);
                if (i < pi.Length - 1)
                    sb.Append(',');
            }
            sb.Append(')');
            sb.Append(' ');

            // method body header
            var implFlags = enclosingMethod.GetMethodImplementationFlags();
            // "cil managed" is written for every method, and "native" is added only when the
            // implementation flags carry the Native bit.
            sb.Append("cil ");
            sb.Append("managed ");

            if ((implFlags & MethodImplAttributes.Native) == MethodImplAttributes.Native)
                sb.Append("native ");

            sb.Append(Environment.NewLine);

            sb.Append(".maxstack ");
            // method body
            MethodBody mb = enclosingMethod.GetMethodBody();
            // With no body, the text ends right after ".maxstack " with no value, no locals and no
            // instruction block.
            if (mb != null)
            {
                sb.Append(mb.MaxStackSize);

                sb.Append(Environment.NewLine);
                sb.Append(".locals ");
                // Each local prints through LocalVariableInfo.ToString followed by a space, which
                // leaves a trailing space.
                foreach (var lvi in mb.LocalVariables)
                {
                    sb.Append(lvi);
                    sb.Append(' ');
                }

                sb.Append(Environment.NewLine);
                sb.Append('{');
                sb.Append(Environment.NewLine);

                // Iterating this reuses the reader's shared position, so if it is not at zero when
                // ToString is called, the listing starts mid-method.
                foreach (ILInstruction i in this)
                {
                    sb.Append('\t');
                    sb.Append(i);
                    sb.Append(Environment.NewLine);
                }
                sb.Append('}');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Yields instructions from the current position to the end of the byte array, then rewinds
        /// position to zero. The rewind runs only when iteration reaches the end. A caller that
        /// breaks early leaves position mid-stream, and the next enumeration or Next call continues
        /// from there.
        /// </summary>
        public IEnumerator<ILInstruction> GetEnumerator()
        {
            while (position < byteArray.Length)
                yield return Next();
            position = 0;
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// Decodes one instruction at the current position and advances past its opcode and
        /// operand. Called at the end of the array, ReadByte indexes outside it and throws.
        /// </summary>
        public ILInstruction Next()
        {
            // Captured before any byte is read, so the instruction records where its opcode
            // starts, including the 0xFE prefix.
            int offset = position;
            OpCode code = OpCodes.Nop;
            int token = 0;

            byte value = ReadByte();
            // 0xFE is the prefix of two-byte opcodes, and the second byte indexes twoByteOpCodes:
            // bytes FE 01 select twoByteOpCodes[0x01].
            if (value == 0xfe)
            {
                // two-byte instruction
                value = ReadByte();
                code = twoByteOpCodes[value];
            }
            else
            {
                // one-byte instruction
                code = oneByteOpCodes[value];
            }

            // The OperandType tells how many operand bytes follow and of what kind. Each case
            // reads exactly that many, so position lands on the next opcode.
            switch (code.OperandType)
            {
                case OperandType.InlineNone:
                    return new InlineNoneInstruction(enclosingMethod, code, offset);
                // The one-byte delta is read signed, so byte 0xFB becomes -5. It is stored as read
                // and is not turned into an absolute offset.
                case OperandType.ShortInlineBrTarget:
                    sbyte shortDelta = ReadSByte();
                    return new ShortInlineBrTargetInstruction(enclosingMethod, code, offset, shortDelta);
                case OperandType.InlineBrTarget:
                    int delta = ReadInt32();
                    return new InlineBrTargetInstruction(enclosingMethod, code, offset, delta);
                // Kept as an unsigned byte, so operand byte 0xFF is passed on as 255.
                case OperandType.ShortInlineI:
                    byte int8 = ReadByte();
                    return new ShortInlineIInstruction(enclosingMethod, code, offset, int8);
                case OperandType.InlineI:
                    int int32 = ReadInt32();
                    return new InlineIInstruction(enclosingMethod, code, offset, int32);
                case OperandType.InlineI8:
                    long int64 = ReadInt64();
                    return new InlineI8Instruction(enclosingMethod, code, offset, int64);
                case OperandType.ShortInlineR:
                    var float32 = ReadSingle();
                    return new ShortInlineRInstruction(enclosingMethod, code, offset, float32);
                case OperandType.InlineR:
                    double float64 = ReadDouble();
                    return new InlineRInstruction(enclosingMethod, code, offset, float64);
                case OperandType.ShortInlineVar:
                    byte int8var = ReadByte();
                    return new ShortInlineVarInstruction(enclosingMethod, code, offset, int8var);
                case OperandType.InlineVar:
                    ushort int16var = ReadUInt16();
                    return new InlineVarInstruction(enclosingMethod, code, offset, int16var);
                // String, signature, type and token operands stay raw 32-bit metadata tokens. Only
                // the field and method instructions resolve theirs, in their constructors.
                case OperandType.InlineString:
                    token = ReadInt32();
                    return new InlineStringInstruction(enclosingMethod, code, offset, token);
                case OperandType.InlineSig:
                    token = ReadInt32();
                    return new InlineSigInstruction(enclosingMethod, code, offset, token);
                case OperandType.InlineField:
                    token = ReadInt32();
                    return new InlineFieldInstruction(enclosingMethod, code, offset, token);
                case OperandType.InlineType:
                    token = ReadInt32();
                    return new InlineTypeInstruction(enclosingMethod, code, offset, token);
                case OperandType.InlineTok:
                    token = ReadInt32();
                    return new InlineTokInstruction(enclosingMethod, code, offset, token);
                case OperandType.InlineMethod:
                    token = ReadInt32();
                    return new InlineMethodInstruction(enclosingMethod, code, offset, token);
                // The operand is a 32-bit count N followed by N 32-bit branch deltas, so a count
                // of 2 reads 4 + 8 bytes after the opcode. A count of 0 gives an empty array, and
                // a negative count makes the array allocation throw.
                case OperandType.InlineSwitch:
                    int length = ReadInt32();
                    int[] branches = new int[length]; // read as many 32-bit ints as length
                    for (int i = 0; i < length; i++)
                    {
                        branches[i] = ReadInt32();
                    }
                    return new InlineSwitchInstruction(enclosingMethod, code, offset, branches);
                // Reached by any operand type not listed above, which is reported as a malformed
                // image.
                default:
                    throw new BadImageFormatException("Unexpected operand type: " + code.OperandType + ".");
            }
        }

        private byte ReadByte()
        {
            return byteArray[position++];
        }

        /// <summary>
        /// Reinterprets the byte as two's complement, so 0x80..0xFF map to -128..-1.
        /// </summary>
        private sbyte ReadSByte()
        {
            return (sbyte)ReadByte();
        }

        /// <summary>
        /// Each multi-byte reader advances position first and then reads at position minus the
        /// width, so position always ends just past the operand. If fewer bytes remain than the
        /// width, BitConverter throws after position has already moved.
        /// </summary>
        private ushort ReadUInt16()
        {
            position += 2;
            return BitConverter.ToUInt16(byteArray, position - 2);
        }

        private uint ReadUInt32()
        {
            position += 4;
            return BitConverter.ToUInt32(byteArray, position - 4);
        }

        private ulong ReadUInt64()
        {
            position += 8;
            return BitConverter.ToUInt64(byteArray, position - 8);
        }

        private Int32 ReadInt32()
        {
            position += 4;
            return BitConverter.ToInt32(byteArray, position - 4);
        }

        private Int64 ReadInt64()
        {
            position += 8;
            return BitConverter.ToInt64(byteArray, position - 8);
        }

        private Single ReadSingle()
        {
            position += 4;
            return BitConverter.ToSingle(byteArray, position - 4);
        }

        private Double ReadDouble()
        {
            position += 8;
            return BitConverter.ToDouble(byteArray, position - 8);
        }
    }

    /// <summary>
    /// Holds the 32-bit branch operand exactly as read, which is a signed delta whatever the field
    /// name says. ToString prints it after a space.
    /// </summary>
    class InlineBrTargetInstruction : ILInstruction
    {
        private readonly int branchTarget;

        public InlineBrTargetInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int branchTarget)
            : base(enclosingMethod, opcode, offset)
        {
            this.branchTarget = branchTarget;
        }

        public int BranchTarget { get { return branchTarget; } }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(base.ToString());
            sb.Append(" ");
            sb.Append(branchTarget);
            return sb.ToString();
        }
    }

    class InlineFieldInstruction : ILInstruction
    {
        private readonly int fieldToken;

        public InlineFieldInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int fieldToken)
            : base(enclosingMethod, opcode, offset)
        {
            this.fieldToken = fieldToken;
            // Resolution runs eagerly in the constructor, with the generic arguments of the class
            // and the method, so a field of a generic class resolves. A token the module cannot
            // resolve throws here and stops decoding of the whole method.
            this.field = enclosingMethod.Module.ResolveField(fieldToken,
                enclosingMethod.DeclaringType == null ? null : enclosingMethod.DeclaringType.GetGenericArguments(),
                enclosingMethod.IsGenericMethod ? enclosingMethod.GetGenericArguments() : null);
        }

        /// <summary>
        /// Prints the FieldInfo that the constructor resolved, after a tab.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(base.ToString());
            sb.Append('\t');
            sb.Append(field);
            return sb.ToString();
        }

        private readonly FieldInfo field;
        public FieldInfo Field { get { return field; } }

        public int FieldToken { get { return fieldToken; } }
    }

    class InlineIInstruction : ILInstruction
    {
        private readonly Int32 operand;
        public Int32 Operand { get { return operand; } }

        public InlineIInstruction(System.Reflection.MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, Int32 operand)
            : base(enclosingMethod, opcode, offset)
        {
            this.operand = operand;
        }
    }

    /// <summary>
    /// Resolves its method token eagerly, trying up to three generic contexts in turn and keeping
    /// the first non-null result. If all three fail, Target stays null and ToString prints only a
    /// tab after the base text.
    /// </summary>
    class InlineMethodInstruction : ILInstruction
    {
        private readonly int metadata;

        public InlineMethodInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int metadata)
            : base(enclosingMethod, opcode, offset)
        {
            this.metadata = metadata;

            // let's check if the verbose guys are satisfied, 
            // they want generic arguments to be fully filled
            // either from a generic type definition, or a generic method definition
            try
            {
                // The first attempt passes both the declaring type's and the method's generic
                // arguments. A NotSupportedException raised while gathering these arguments is
                // swallowed so the next attempt still runs.
                target = TryResolveTarget(enclosingMethod, enclosingMethod.DeclaringType.GetGenericArguments(), enclosingMethod.GetGenericArguments());
            }
            catch (NotSupportedException)
            {
            }

            // try to resolve it not like the verbose guys
            try
            {
                // Later attempts run only while target is still null, each with a narrower generic
                // context.
                if (target == null) // we only type arguments of the generic type
                    target = TryResolveTarget(enclosingMethod, enclosingMethod.DeclaringType.GetGenericArguments(), new Type[0]); 
            }
            catch (NotSupportedException)
            {
            }
            try
            {
                if (target == null) // we don't have either type and method arguments
                    target = TryResolveTarget(enclosingMethod, new Type[0], new Type[0]);    
            }
            catch (NotSupportedException)
            {
            }
        }

        /// <summary>
        /// Returns the resolved method or null. ArgumentException, BadImageFormatException and
        /// NotSupportedException from ResolveMethod are written to the console and turned into
        /// null, which the constructor reads as a cue to try the next context. Other exceptions
        /// propagate out of the constructor.
        /// </summary>
        private MethodBase TryResolveTarget(MethodBase method, Type[] typeGenericArgs, Type[] methodGenericArgs)
        {
            MethodBase res;

            try
            {
                res = method.Module.ResolveMethod(metadata, typeGenericArgs, methodGenericArgs);

            }
            catch (ArgumentException aex)
            {
                Console.WriteLine(aex);
                return null;
            }
            catch (BadImageFormatException bfex)
            {
                Console.WriteLine(bfex);
                return null;
            }
            catch (NotSupportedException nsEx)
            {
                Console.WriteLine(nsEx);
                return null; //.NET 4.0 dynamic methods
            }

            return res;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(base.ToString());
            sb.Append('\t');
            sb.Append(target);
            return sb.ToString();
        }

        /// <summary>
        /// Raw method token as read from the IL stream.
        /// </summary>
        public int Metadata { get { return metadata; } }

        private readonly MethodBase target;
        public MethodBase Target { get { return target; } }
    }

    /// <summary>
    /// Used for opcodes with no operand bytes, so only the base data is kept.
    /// </summary>
    public class InlineNoneInstruction : ILInstruction
    {
        public InlineNoneInstruction(MethodBase enclosingMethod, OpCode opcode, int offset)
            : base(enclosingMethod, opcode, offset)
        {
        }
    }

    class InlineRInstruction : ILInstruction
    {
        private readonly Double operand;
        public Double Operand { get { return operand; } }

        public InlineRInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, Double operand)
            : base(enclosingMethod, opcode, offset)
        {
            this.operand = operand;
        }
    }

    /// <summary>
    /// Raw stand-alone signature token, not resolved here.
    /// </summary>
    class InlineSigInstruction : ILInstruction
    {
        private readonly int metadataSig;
        public int MetadataSig { get { return metadataSig; } }

        public InlineSigInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int metadataSig)
            : base(enclosingMethod, opcode, offset)
        {
            this.metadataSig = metadataSig;
        }
    }

    class InlineStringInstruction : ILInstruction
    {
        private readonly int metadataString;
        public int MetadataString { get { return metadataString; } }

        public InlineStringInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int metadataString)
            : base(enclosingMethod, opcode, offset)
        {
            this.metadataString = metadataString;
        }
    }

    /// <summary>
    /// One 32-bit signed delta per switch case, in IL order. The property hands out the same array
    /// that Next filled.
    /// </summary>
    class InlineSwitchInstruction : ILInstruction
    {
        private readonly int[] switches;
        public int[] Switches { get { return switches; } }

        public InlineSwitchInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int[] switches)
            : base(enclosingMethod, opcode, offset)
        {
            this.switches = switches;
        }
    }

    class InlineTokInstruction : ILInstruction
    {
        private readonly int refTok;
        public int RefTok { get { return refTok; } }

        public InlineTokInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int refTok)
            : base(enclosingMethod, opcode, offset)
        {
            this.refTok = refTok;
        }
    }

    class InlineTypeInstruction : ILInstruction
    {
        private readonly int typeToken;
        public int TypeToken { get { return typeToken; } }

        public InlineTypeInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int typeToken)
            : base(enclosingMethod, opcode, offset)
        {
            this.typeToken = typeToken;
        }
    }

    /// <summary>
    /// 16-bit ordinal of an argument or a local, depending on the opcode, not resolved against the
    /// method's parameters or locals.
    /// </summary>
    class InlineVarInstruction : ILInstruction
    {
        private readonly UInt16 varOrdinal;
        public UInt16 VarOrdinal { get { return varOrdinal; } }

        public InlineVarInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, UInt16 varOrdinal)
            : base(enclosingMethod, opcode, offset)
        {
            this.varOrdinal = varOrdinal;
        }
    }
}
