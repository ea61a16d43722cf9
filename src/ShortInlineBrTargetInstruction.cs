/*
 * Instruction classes for the short-form and 64-bit operands that ILReader.Next reads: a one-byte
 * branch delta, 64-bit and 8-bit integer constants, a single-precision constant and an 8-bit
 * variable ordinal. Each one only stores its operand beside the base data and exposes it
 * read-only.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    /// <summary>
    /// The sbyte delta from Next widens to Int16 with its sign kept, so byte 0xFE is stored as -2.
    /// It stays relative to the instruction and is never made absolute.
    /// </summary>
    class ShortInlineBrTargetInstruction : ILInstruction
    {
        private readonly Int16 branchTarget;
        public Int16 BranchTarget { get { return branchTarget; } }

        public ShortInlineBrTargetInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, Int16 branchTarget):
            base(enclosingMethod, opcode, offset)
        {
            this.branchTarget = branchTarget;
        }
    }

    class InlineI8Instruction : ILInstruction
    {
        private readonly Int64 operand;
        public Int64 Operand { get { return operand; } }

        public InlineI8Instruction(System.Reflection.MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, Int64 operand)
            : base(enclosingMethod, opcode, offset)
        {
            this.operand = operand;
        }
    }

    class ShortInlineIInstruction : ILInstruction
    {
        private readonly Byte operand;
        public Byte Operand { get { return operand; } }

        public ShortInlineIInstruction(System.Reflection.MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, Byte operand)
            : base(enclosingMethod, opcode, offset)
        { 
            this.operand = operand;
        }
    }

    class ShortInlineRInstruction : ILInstruction
    {
        private readonly Single operand;
        public Single Operand { get { return operand; } }

        public ShortInlineRInstruction(System.Reflection.MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, Single operand)
            : base(enclosingMethod, opcode, offset)
        {
            this.operand = operand;
        }
    }

    /// <summary>
    /// Ordinal 0 to 255 of an argument or a local, depending on the opcode.
    /// </summary>
    class ShortInlineVarInstruction : ILInstruction
    {
        private readonly Byte varOrdinal;
        public Byte VarOrdinal { get { return varOrdinal; } }

        public ShortInlineVarInstruction(System.Reflection.MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, Byte varOrdinal)
            : base(enclosingMethod, opcode, offset)
        {
            this.varOrdinal = varOrdinal;
        }
    }
}
