/*
 * Covers images, classes and their kinds, member declarations, invalid handles and the reuse of
 * GetDriver's result. DriverQueries opens this test assembly through FindImage in its constructor
 * and looks classes, methods and fields up by name, so every test starts from handles the driver
 * gave. xUnit builds a new instance for each test, so each test takes whatever driver GetDriver
 * returns at that moment.
 */
using System;
using System.Linq;
using Xunit;

// The tests share Driver.GetDriver(), which takes one call at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSharp.Tests
{
  /// <summary>
  /// Asks CSharp.Driver, as a caller does, about the classes that this test project declares.
  /// </summary>
  public abstract class DriverQueries
  {
    /// <summary>
    /// The field initializer runs before the constructor body, so driver is set by the time
    /// FindImage is called.
    /// </summary>
    protected readonly Driver driver = Driver.GetDriver();
    protected readonly int image;

    protected DriverQueries()
    {
      this.image = this.driver.FindImage(typeof(Bodies).Assembly.Location);
    }

    protected int Class(String name)
    {
      // Names are looked up in CSharp.Tests, and nested classes take '+', as in "Sample`1+Nested".
      return this.driver.FindClass(this.image, name, "CSharp.Tests");
    }

    protected int Method(int cls, String name)
    {
      // Searches the static methods, then the instance ones. Single throws when the name is
      // missing or overloaded, so only unique names may be given.
      return this.driver.ClassGetDeclaredStaticMethods(cls).Concat(this.driver.ClassGetDeclaredInstanceMethods(cls))
        .Single(m => this.driver.MethodGetName(m) == name);
    }

    protected int Field(int cls, String name)
    {
      // As with methods, the field name must be unique among the declared static and instance
      // fields.
      return this.driver.ClassGetDeclaredStaticFields(cls).Concat(this.driver.ClassGetDeclaredInstanceFields(cls))
        .Single(f => this.driver.FieldGetName(f) == name);
    }
  }

  public class DriverTests : DriverQueries
  {
    [Fact]
    public void OpensAnImageAndFindsItsClasses()
    {
      Assert.Equal("CSharp.Tests", this.driver.ImageGetAssemblyName(this.image));
      // GetImage reuses the assembly already loaded, so the short name gives the same handle as
      // the path.
      Assert.Equal(this.image, this.driver.GetImage("CSharp.Tests"));
      Assert.Contains("CSharp", this.driver.ImageGetRefrencedAssamblies(this.image));
      // The pdb must sit next to the dll under the same name.
      Assert.EndsWith("CSharp.Tests.pdb", this.driver.GetPdbPath(this.image));

      int[] classes = this.driver.ImageAllClasses(this.image);
      Assert.Equal(typeof(Bodies).Assembly.GetTypes().Length, classes.Length);
      Assert.Equal(classes.Length, this.driver.NumberOfClasses(this.image));
      Assert.Contains(this.Class("Bodies"), classes);
      // The full name of a nested class uses '+'.
      Assert.Equal("CSharp.Tests.Sample`1+Nested", this.driver.ClassGetName(this.Class("Sample`1+Nested")));
      Assert.Equal(this.image, this.driver.ClassGetImage(this.Class("Bodies")));
    }

    [Fact]
    public void AnswersAClassesMembersAndKinds()
    {
      int sample = this.Class("Sample`1");
      int sampleBase = this.Class("SampleBase");
      Assert.Equal(sampleBase, this.driver.ClassGetParent(sample));
      // Any interface inherited from SampleBase would be subtracted, so only IComparable is
      // listed.
      Assert.Equal(new[] { "System.IComparable" }, this.driver.ClassGetDeclaredInterfaces(sample).Select(this.driver.ClassGetName));
      Assert.True(this.driver.ClassIsPublic(this.Class("Sample`1+Nested")));
      Assert.True(this.driver.ClassIsAbstract(sampleBase));
      Assert.True(this.driver.ClassIsInterface(this.driver.ClassGetDeclaredInterfaces(sample)[0]));

      int cctor = this.driver.ClassGetStaticCtor(sample);
      Assert.Contains(cctor, this.driver.ClassGetDeclaredStaticMethods(sample));
      // Names are sorted ordinally, so the order does not depend on reflection; '.' sorts before
      // letters.
      Assert.Equal(new[] { ".cctor", "Swap" }, this.driver.ClassGetDeclaredStaticMethods(sample).Select(this.driver.MethodGetName).OrderBy(n => n, StringComparer.Ordinal));
      Assert.Equal(new[] { ".ctor", "CompareTo", "Locked", "Run" }, this.driver.ClassGetDeclaredInstanceMethods(sample).Select(this.driver.MethodGetName).OrderBy(n => n, StringComparer.Ordinal));
      Assert.Equal(new[] { "Count", "Name" }, this.driver.ClassGetDeclaredStaticFields(sample).Select(this.driver.FieldGetName).OrderBy(n => n, StringComparer.Ordinal));
      // In ordinal order, uppercase "Numbers" comes before lowercase "item".
      Assert.Equal(new[] { "Numbers", "item", "list", "pointer" }, this.driver.ClassGetDeclaredInstanceFields(sample).Select(this.driver.FieldGetName).OrderBy(n => n, StringComparer.Ordinal));

      int array = this.driver.FieldGetType(this.Field(sample, "Numbers"));
      int int32 = this.driver.ArrayGetElement(array);
      Assert.True(this.driver.ClassIsArray(array));
      Assert.True(this.driver.ClassIsPrimitive(int32) && this.driver.ClassIsValueType(int32));
      Assert.Equal("Int32", this.driver.PrimitiveGetName(int32));

      int pointer = this.driver.FieldGetType(this.Field(sample, "pointer"));
      Assert.True(this.driver.ClassIsPointer(pointer));
      Assert.Equal(int32, this.driver.PointerGetReferrent(pointer));

      // Swap's first parameter is a by-ref type, not a pointer, and it refers to Int32 too.
      int byRef = this.driver.MethodGetParameterType(this.Method(sample, "Swap"), 0);
      Assert.True(this.driver.ClassIsReference(byRef) && !this.driver.ClassIsPointer(byRef));
      Assert.Equal(int32, this.driver.RefGetReferrent(byRef));

      int list = this.driver.FieldGetType(this.Field(sample, "list"));
      Assert.True(this.driver.ClassIsWith(list));
      // The definition List`1 itself is not a constructed type.
      Assert.False(this.driver.ClassIsWith(this.driver.WithGetBase(list)));
      Assert.Equal("System.Collections.Generic.List`1", this.driver.ClassGetName(this.driver.WithGetBase(list)));
      Assert.Equal(1, this.driver.WithGetNumParams(list));
      Assert.Equal(int32, this.driver.WithGetParam(list, 0));

      // item's type is the class's type parameter.
      int typeVar = this.driver.FieldGetType(this.Field(sample, "item"));
      Assert.True(this.driver.ClassIsTypeVar(typeVar));
      Assert.False(this.driver.ClassIsTypeVar(int32));
    }

    [Fact]
    public void AnswersMethodAndFieldDeclarations()
    {
      int sample = this.Class("Sample`1");
      int swap = this.Method(sample, "Swap");
      Assert.Equal(sample, this.driver.MethodGetDeclaringClass(swap));
      Assert.Equal("System.Void", this.driver.ClassGetName(this.driver.MethodGetReturnType(swap)));
      Assert.Equal(3, this.driver.MethodGetNumberOfParameters(swap));
      Assert.True(this.driver.ClassIsTypeVar(this.driver.MethodGetParameterType(swap, 2)));
      // Exactly one of Swap's three parameters is out.
      Assert.Equal(1, this.driver.MethodNumberOfOutParameters(swap));
      Assert.True(this.driver.MethodIsStatic(swap) && this.driver.MethodIsPublic(swap) && !this.driver.MethodIsPrivate(swap));

      int locked = this.Method(sample, "Locked");
      Assert.True(this.driver.MethodIsPrivate(locked) && this.driver.MethodIsSynchronized(locked));
      Assert.False(this.driver.MethodIsSynchronized(swap) || this.driver.MethodIsNative(locked));
      Assert.True(this.driver.MethodIsFinal(this.Method(sample, "Run")));
      Assert.True(this.driver.MethodIsAbstract(this.Method(this.Class("SampleBase"), "Run")));

      int ctor = this.Method(sample, ".ctor");
      Assert.True(this.driver.MethodIsInit(ctor) && !this.driver.MethodIsClassConstructor(ctor));
      int cctor = this.Method(sample, ".cctor");
      Assert.True(this.driver.MethodIsClassConstructor(cctor) && !this.driver.MethodIsInit(cctor));

      int native = this.Method(this.Class("SampleBase"), "getpid");
      Assert.True(this.driver.MethodIsNative(native));
      Assert.Equal(4, this.driver.MethodGetAccessMask(native));

      int count = this.Field(sample, "Count");
      Assert.Equal(sample, this.driver.FieldDeclaringClass(count));
      // Count passes FieldIsFinal, which accepts either const or readonly.
      Assert.True(this.driver.FieldIsPublic(count) && this.driver.FieldIsStatic(count) && this.driver.FieldIsFinal(count));
      int name = this.Field(sample, "Name");
      Assert.True(this.driver.FieldIsProtected(name) && this.driver.FieldIsFinal(name));
      int numbers = this.Field(sample, "Numbers");
      // Numbers is an instance field that is neither readonly, const nor protected.
      Assert.False(this.driver.FieldIsStatic(numbers) || this.driver.FieldIsFinal(numbers) || this.driver.FieldIsProtected(numbers));
    }

    [Fact]
    public void AnswersInvalidHandleWhereThereIsNone()
    {
      // Each case with nothing to return answers -1 rather than throwing.
      Assert.Equal(-1, this.driver.FindImage("no/such/file.dll"));
      Assert.Equal(-1, this.driver.GetImage("No.Such.Assembly"));
      Assert.Equal(-1, this.driver.FindClass(this.image, "NoSuchClass", "CSharp.Tests"));
      Assert.Equal(-1, this.driver.ClassGetStaticCtor(this.Class("SampleBase")));
      int mscorlib = this.driver.GetImage("mscorlib");
      // Object and interfaces have no base type.
      Assert.Equal(-1, this.driver.ClassGetParent(this.driver.FindClass(mscorlib, "Object", "System")));
      Assert.Equal(-1, this.driver.ClassGetParent(this.driver.FindClass(mscorlib, "IComparable", "System")));
    }

    [Fact]
    public void GetDriverGivesTheSameDriverUntilInvalidated()
    {
      Driver first = Driver.GetDriver();
      // GetDriver returns the same object until InvalidateDriver is called.
      Assert.Same(first, Driver.GetDriver());
      Driver.InvalidateDriver();
      Driver second = Driver.GetDriver();
      Assert.NotSame(first, second);
      // The new driver must still answer after the old one was dropped.
      Assert.Equal("mscorlib", second.ImageGetAssemblyName(second.GetImage("mscorlib")));
    }
  }
}
