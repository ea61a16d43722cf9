/*
 * Checks CSharp.Driver's answers about method bodies, exception handlers, tokens, custom
 * attributes and source mappings against what reflection in the test process reads from the same
 * test classes. Handles come from the DriverQueries helpers. Tokens are taken from the test's own
 * ILReader, so the driver and the reader are compared on the same input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace CSharp.Tests
{
  public class BodyTests : DriverQueries
  {
    /// <summary>
    /// Finds the first instruction with the given opcode and reads the named operand property
    /// through DisassemblerTests.Operand. First throws if the method has no such instruction.
    /// </summary>
    private static int Token(MethodBase method, OpCode opcode, String property)
    {
      return (int)DisassemblerTests.Operand(new ILReader(method).First(i => i.Opcode == opcode), property);
    }

    [Fact]
    public void ReadsAMethodBody()
    {
      // The expected values are read straight from reflection in this domain.
      MethodBody expected = typeof(Bodies).GetMethod("Operands").GetMethodBody();
      int operands = this.Method(this.Class("Bodies"), "Operands");
      Assert.Equal(expected.GetILAsByteArray(), this.driver.MethodGetBytecode(operands));
      Assert.Equal(expected.MaxStackSize, this.driver.MethodGetMaxStackHeight(operands));
      Assert.Equal(expected.LocalVariables.Count, this.driver.MethodGetMaxLocals(operands));
      // Local types are compared by full name, because the driver answers with handles rather than
      // Type objects.
      Assert.Equal(expected.LocalVariables.Select(l => l.LocalType.FullName),
        Enumerable.Range(0, expected.LocalVariables.Count).Select(i => this.driver.ClassGetName(this.driver.MethodGetLocalVariableType(operands, i))));
      // Operands fails at least one tiny-header condition, so it gets the 12-byte header.
      Assert.Equal(12, this.driver.MethodGetHeaderSize(operands));

      int sampleBase = this.Class("SampleBase");
      // Dispose meets every tiny condition, so its header is 1 byte.
      Assert.Equal(1, this.driver.MethodGetHeaderSize(this.Method(sampleBase, "Dispose")));
      int native = this.Method(sampleBase, "getpid");
      // getpid has no IL body, so its header size is 0 and the other body queries give empty
      // answers.
      Assert.Equal(0, this.driver.MethodGetHeaderSize(native));
      Assert.Empty(this.driver.MethodGetBytecode(native));
      Assert.Equal(0, this.driver.MethodGetMaxLocals(native));
    }

    [Fact]
    public void ReadsExceptionHandlers()
    {
      IList<ExceptionHandlingClause> expected = typeof(Bodies).GetMethod("Handlers").GetMethodBody().ExceptionHandlingClauses;
      int handlers = this.Method(this.Class("Bodies"), "Handlers");
      ExceptionEntry[] entries = this.driver.MethodGetHandlers(handlers);
      // The clauses come back in body order, each named by its flags.
      Assert.Equal(new[] { "Clause", "Filter", "Finally" }, entries.Select(e => e.HandlerKind));
      for (int i = 0; i < entries.Length; i++)
      {
        Assert.Equal(expected[i].TryOffset, entries[i].TryStart);
        Assert.Equal(expected[i].TryLength, entries[i].TryLength);
        Assert.Equal(expected[i].HandlerOffset, entries[i].HandlerStart);
        Assert.Equal(expected[i].HandlerLength, entries[i].HandlerLength);
      }
      // A filter's code starts after its try block begins, so a larger value shows that the filter
      // offset was actually filled in.
      Assert.True(entries[1].FilterStart > entries[1].TryStart);
      Assert.Equal(expected[1].FilterOffset, entries[1].FilterStart);
      // The finally has neither a filter nor a catch type, and the filter clause has no catch
      // type, so all three parts must be 0.
      Assert.Equal(0, entries[2].FilterStart + entries[2].CatchTypeToken + entries[1].CatchTypeToken);

      int ioException = this.driver.FindClass(this.driver.GetImage("mscorlib"), "IOException", "System.IO");
      // IOException is defined in mscorlib, not in the test module, so its catch token must come
      // from the TypeRef table rather than be a TypeDef.
      Assert.Equal(0x01000000, entries[0].CatchTypeToken & 0x7F000000);
      // Resolving that token in the handler's method must reach the same handle as looking the
      // class up by name.
      Assert.Equal(ioException, this.driver.ResolveTypeToken(handlers, entries[0].CatchTypeToken));
    }

    [Fact]
    public void ResolvesTokensOfTheBytecode()
    {
      MethodInfo tokens = typeof(Bodies).GetMethod("Tokens");
      int bodies = this.Class("Bodies");
      int method = this.Method(bodies, "Tokens");
      // Each operand token read by ILReader is resolved by the driver and compared with the handle
      // or value found by name.
      Assert.Equal("token", this.driver.ResolveStringToken(method, Token(tokens, OpCodes.Ldstr, "MetadataString")));
      Assert.Equal(this.Field(bodies, "Text"), this.driver.ResolveFieldToken(method, Token(tokens, OpCodes.Ldsfld, "FieldToken")));
      Assert.Equal(bodies, this.driver.ResolveTypeToken(method, Token(tokens, OpCodes.Ldtoken, "RefTok")));
      // The call token names String.Concat, which lives in another module.
      int concat = this.driver.ResolveMethodToken(method, Token(tokens, OpCodes.Call, "Metadata"));
      Assert.Equal("Concat", this.driver.MethodGetName(concat));
      Assert.Equal("System.String", this.driver.ClassGetName(this.driver.MethodGetDeclaringClass(concat)));

      // A generic class's own field is referred to through its type arguments.
      int sample = this.Class("Sample`1");
      int ctor = this.Method(sample, ".ctor");
      ConstructorInfo info = typeof(Sample<>).GetConstructors()[0];
      // The stfld token names item in the open Sample`1. Resolved with the class's own type
      // parameters, it must match the field handle that ClassGetDeclaredInstanceFields gives.
      Assert.Equal(this.Field(sample, "item"), this.driver.ResolveFieldToken(ctor, Token(info, OpCodes.Stfld, "FieldToken")));
    }

    [Fact]
    public void ReadsCustomAttributes()
    {
      int note = this.Class("NoteAttribute");
      int bodies = this.Class("Bodies");
      int operands = this.Method(bodies, "Operands");

      int onClass = this.driver.ClassGetCustomAttributes(bodies).Single();
      // A second read must return the cached handle, not a renumbered one.
      Assert.Equal(onClass, this.driver.ClassGetCustomAttributes(bodies).Single());
      Assert.Equal(note, this.driver.AttributeGetType(onClass));
      Assert.Equal(2, this.driver.AttributeArgumentCount(onClass));
      Assert.Equal("System.String", this.driver.ClassGetName(this.driver.AttributeArgumentType(onClass, 0)));
      // The Int32 argument's type is primitive, so it is named by its short name.
      Assert.Equal("Int32", this.driver.PrimitiveGetName(this.driver.AttributeArgumentType(onClass, 1)));
      Assert.Equal("class", this.driver.AttributeArgumentValue(onClass, 0));
      // The int argument 1 is printed with invariant culture as "1".
      Assert.Equal("1", this.driver.AttributeArgumentValue(onClass, 1));
      Assert.Equal(1, this.driver.AttributeNamedArgumentCount(onClass));
      Assert.Equal("Kind", this.driver.AttributeNamedArgumentName(onClass, 0));
      Assert.Equal("System.Type", this.driver.ClassGetName(this.driver.AttributeNamedArgumentType(onClass, 0)));
      // A Type argument prints as its full name.
      Assert.Equal("System.Int32", this.driver.AttributeNamedArgumentValue(onClass, 0));

      int onField = this.driver.FieldGetCustomAttributes(this.Field(bodies, "Text")).Single();
      Assert.Equal("field", this.driver.AttributeArgumentValue(onField, 0));
      Assert.Equal(0, this.driver.AttributeNamedArgumentCount(onField));

      int onMethod = this.driver.MethodGetCustomAttributes(operands).Single();
      Assert.Equal("method", this.driver.AttributeArgumentValue(onMethod, 0));
      Assert.Equal("Extra", this.driver.AttributeNamedArgumentName(onMethod, 0));
      // A named argument set to null reads as null, not as an empty string.
      Assert.Null(this.driver.AttributeNamedArgumentValue(onMethod, 0));

      int onParameter = this.driver.MethodGetCustomParameterAttributes(operands, 0).Single();
      Assert.Equal("parameter", this.driver.AttributeArgumentValue(onParameter, 0));
      // The four places must give four different handles.
      Assert.Equal(4, new[] { onClass, onField, onMethod, onParameter }.Distinct().Count());
    }

    [Fact]
    public void MapsSourceFilesAndLines()
    {
      this.driver.AddSourceMappings(this.image, new Dictionary<String, List<String>>
      {
        { "CSharp.Tests.Sample`1.Nested", new List<String> { "Samples.cs" } },
      });
      // The registered nested class gets its file, and a class never registered gets an empty
      // list.
      Assert.Equal(new[] { "Samples.cs" }, this.driver.ClassGetSourceFiles(this.Class("Sample`1+Nested")));
      Assert.Empty(this.driver.ClassGetSourceFiles(this.Class("Bodies")));

      int tokens = this.Method(this.Class("Bodies"), "Tokens");
      this.driver.AddLineMappings(tokens, new Dictionary<Range, LineInfo>
      {
        { new Range(0, 6), new LineInfo("Samples.cs", 120) },
        { new Range(6, 5), new LineInfo("Samples.cs", 121) },
      });
      // Worked example: the ranges cover offsets 0 to 5 and 6 to 10. Offset 5 gives 120, offset 6
      // gives 121, offset 10 still has a file, and offset 11 falls outside both.
      Assert.Equal(120UL, this.driver.MethodGetLineNumber(tokens, 5));
      Assert.Equal(121UL, this.driver.MethodGetLineNumber(tokens, 6));
      Assert.Equal("Samples.cs", this.driver.MethodGetSourceFileName(tokens, 10));
      Assert.Equal(Driver.INVALID_LINE_NUMBER, this.driver.MethodGetLineNumber(tokens, 11));
      Assert.Equal(Driver.INVALID_SOURCE_FILE, this.driver.MethodGetSourceFileName(tokens, 11));
      // Empty has no registered ranges, so it gets the invalid line number.
      Assert.Equal(Driver.INVALID_LINE_NUMBER, this.driver.MethodGetLineNumber(this.Method(this.Class("Bodies"), "Empty"), 0));
    }

    [Fact]
    public void AnswersRightOverTheMemoryBudget()
    {
      int handlers = this.Method(this.Class("Bodies"), "Handlers");
      // This read happens before the ballast exists, so the later reads can be compared with it.
      Byte[] bytecode = this.driver.MethodGetBytecode(handlers);
      // More than Driver's hard budget of 250 MB, so each call below clears the caches first.
      Byte[] ballast = new Byte[300 << 20];
      // Confirms the process really is over the budget, so the calls below take the over-budget
      // path.
      Assert.True(GC.GetTotalMemory(false) >> 20 > 250);
      // Each answer over the budget must equal the one given below it.
      Assert.Equal(bytecode, this.driver.MethodGetBytecode(handlers));
      Assert.Equal(3, this.driver.MethodGetHandlers(handlers).Length);
      Assert.Equal(12, this.driver.MethodGetHeaderSize(handlers));
      Assert.Equal("Handlers", this.driver.MethodGetName(handlers));
      // Keeps ballast reachable until after the calls; otherwise the collector could free the
      // array once it is no longer used.
      GC.KeepAlive(ballast);
    }
  }
}
