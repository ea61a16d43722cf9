/*
 * Runs the entry point of the assembly that defines Driver on that assembly's own file and checks
 * the printed disassembly. It also checks that ILReader decodes every operand kind in
 * Bodies.Operands and in a generic constructor. Operand reads an instruction's operand property by
 * name, and BodyTests uses it too.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace CSharp.Tests
{
  public class DisassemblerTests
  {
    [Fact]
    public void MainListsTheMethodsOfTheAssemblyItIsGiven()
    {
      StringWriter output = new StringWriter();
      TextWriter oldOut = Console.Out;
      TextReader oldIn = Console.In;
      Console.SetOut(output);
      // An empty input reader makes any console read return at once instead of waiting.
      Console.SetIn(new StringReader(""));
      try
      {
        String path = typeof(Driver).Assembly.Location;
        // Main is static, so there is no target object, and its string[] is passed as the single
        // argument.
        typeof(Driver).Assembly.EntryPoint.Invoke(null, new object[] { new[] { path } });
      }
      finally
      {
        // Restored in finally, so a failing Main still leaves the real console to later tests.
        Console.SetOut(oldOut);
        Console.SetIn(oldIn);
      }
      String text = output.ToString();
      int start = text.IndexOf(".method public hidebysig instance Void F() cil managed");
      Assert.True(start >= 0, text);
      // Cuts the text from F's header to the first closing brace, so the checks below see only F's
      // body.
      String f = text.Substring(start, text.IndexOf('}', start) - start);
      Assert.Contains("] ldc.i4.5", f);
      Assert.Contains("] ldc.i4.7", f);
      Assert.Contains("] add", f);
      Assert.Contains("] call\tVoid WriteLine(Int32)", f);
      Assert.Contains("] ldfld\tSystem.String s", f);
      Assert.Contains(".method public hidebysig instance Boolean ClassIsArray(Int32 clsIndex) cil managed", text);
    }

    internal static object Operand(ILInstruction instruction, String property)
    {
      // Reads a public property by name, so the tests need not know the instruction subclasses.
      return instruction.GetType().GetProperty(property).GetValue(instruction, null);
    }

    [Fact]
    public void ReaderDecodesEachOperandKind()
    {
      MethodInfo method = typeof(Bodies).GetMethod("Operands");
      ILInstruction[] code = new ILReader(method).ToArray();

      // The switch has three targets.
      Assert.Equal(3, ((int[])Operand(code.Single(i => i.Opcode == OpCodes.Switch), "Switches")).Length);
      Assert.Equal(0x123456789L, Operand(code.Single(i => i.Opcode == OpCodes.Ldc_I8), "Operand"));
      Assert.Equal(typeof(Bodies).GetMethod("Empty"), Operand(code.Single(i => i.Opcode == OpCodes.Call && i.ToString().Contains("Empty")), "Target"));
      Assert.Equal(typeof(Bodies).GetField("Text"), Operand(code.Single(i => i.Opcode == OpCodes.Ldsfld), "Field"));
      Assert.Contains(code, i => i.Opcode.FlowControl == FlowControl.Cond_Branch && i.Opcode != OpCodes.Switch);
      // Every operand read to its end: the offsets rise, and the last instruction is the return.
      Assert.True(code.Zip(code.Skip(1), (a, b) => a.Offset < b.Offset).All(x => x));
      Assert.Equal(OpCodes.Ret, code.Last().Opcode);
      Assert.StartsWith(".method public hidebysig static Int64 Operands(Int32 k) cil managed", new ILReader(method).ToString());
      // A constructor of a generic class that stores one of the class's own fields.
      String constructor = new ILReader(typeof(Sample<>).GetConstructors()[0]).ToString();
      Assert.StartsWith(".method public hidebysig instance Void .ctor(T item) cil managed", constructor);
      // The field operand is printed with the class's type parameter name.
      Assert.Contains("] stfld\tT item", constructor);
    }
  }
}
