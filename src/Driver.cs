/*
 * Forwards metadata queries about loaded assemblies (classes, methods, fields, attributes,
 * exception handlers, source lines) to an implementation object living in a separate application
 * domain. The constructor creates that domain, runs the named implementation assembly in it,
 * creates its Driver type and indexes that object's public methods by name. Every query then goes
 * through PerformDelegation or PerformVoidDelegation, which first checks heap size and may ask the
 * implementation to clear its caches, then invokes the matching method by name. A shared instance
 * is handed out by GetDriver until InvalidateDriver drops it. ExceptionEntry holds handler data
 * copied out of the other domain, and ILInstruction formats an opcode with its offset and
 * enclosing method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

using Common;

namespace CSharp
{
  /// <summary>
  /// Holds no metadata of its own: every query passes indexes or plain values across the domain
  /// boundary, and the implementation object resolves them.
  /// </summary>
  [Serializable()]
  public class Driver : IDriver
  {
    private const int CACHE_CLEAR_CYCLE = 50000; // Number of frames per clear cycle when running in pre-emptive mode.
    private const int SOFT_MAX_MEMORY_BUDGET = 200; // In MB. Driver will clear the caches once per clear cycle when memory exceeds this bound. Set to maximum memory available on the test device.
    private const int HARD_MAX_MEMORY_BUDGET = 250; // In MB. Driver will clear the caches after any exploration when memory exceeds this bound. Set to maximum memory available on the test device.

    public const String INVALID_SOURCE_FILE = null;
    /// <summary>
    /// Equals UInt64.MaxValue, the same type that MethodGetLineNumber returns.
    /// </summary>
    public const UInt64 INVALID_LINE_NUMBER = 0xFFFFFFFFFFFFFFFFUL;
    private const Int32 INVALID_HANDLE = -1;

    private const Boolean DO_PROFILING = true;      // Whether to record profiling information.
    private const Boolean ALLOW_CLEAR_CACHES = true; // Sets mechanisms for clearing out JPF caches.
    private const Int32 PROFILES_DUMP_THRESHOLD = 1000; // Number of profiled values before the library writes out the combined profiling data.

    /// <summary>
    /// Used by the parameterless constructor. Its simple name, the text before the first comma,
    /// selects both the loaded assembly and the type CSharpImpl.Driver.
    /// </summary>
    private const String CSHARP_IMPL_STRONG_NAME = "CSharpImpl, Version=1.0.0.0, Culture=neutral, PublicKeyToken=4e08b76868af6117";

    /// <summary>
    /// The implementation object created in the other domain. Every query is invoked on it by
    /// reflection, never through a static type.
    /// </summary>
    private readonly Object delegte;
    /// <summary>
    /// Created for each driver instance and unloaded only from the finalizer.
    /// </summary>
    private readonly System.AppDomain domain;

    /// <summary>
    /// Keyed by method name alone, so an implementation method is found only by its name, never by
    /// its parameter list.
    /// </summary>
    private readonly System.Collections.Generic.IDictionary<String, MethodInfo> delegateMethods;

    /// <summary>
    /// Delegates to the main constructor with the default implementation name.
    /// </summary>
    public Driver() : this(CSHARP_IMPL_STRONG_NAME)
    {
    }

    // Track the number of times we have been asked to clear the caches. Useful when running in pre-emptive mode.
    private int cacheClearCounter = 0;

    public Driver(String implName)
    {

      // A fresh domain with a new GUID as its name keeps each driver's copy of the implementation,
      // including its static state, apart from every other driver's.
      this.domain = AppDomain.CreateDomain(Guid.NewGuid().ToString());
      // Runs the assembly's entry point inside the new domain, which also loads the assembly
      // there. The constructor continues only after that entry point returns.
      this.domain.ExecuteAssemblyByName(implName);

#pragma warning disable 618
      // Assume the implName string looks like a proper AssemblyName string representation and extract the simple name.
      Int32 index = implName.IndexOf(' ');
      // Worked example: for the default name the first space is at index 11, right after the comma
      // at index 10, so Substring(0, 10) yields "CSharpImpl" without the comma. A name with no
      // space, or one starting with a space, is used whole.
      String name = (index > 0 ? implName.Substring(0, index - 1) : implName);
#pragma warning restore 618

      // The 'ExcecuteAssemblyByName' method seems to accept the full name of the assembly, and will work as long as
      // a prefix of the full name is sufficient to uniquely identify the assembly. Therefore we cannot use it to 
      // identify the assembly that we need. Iterate over all assemblies and find it using the actual string prefix 
      // { "CSharpImpl", "CSharpDemo" }.
      foreach (Assembly a in this.domain.GetAssemblies())
      {
        // The first loaded assembly whose full name starts with the simple name is taken. If none
        // matches, delegte stays null and the method scan below throws NullReferenceException.
        if (a.FullName.StartsWith(name))
        {
          // The type name is the simple name plus ".Driver", for example "CSharpImpl.Driver",
          // created from the matched assembly inside the new domain.
          System.Runtime.Remoting.ObjectHandle d  = this.domain.CreateInstance(a.FullName, name + ".Driver");
          this.delegte = d.Unwrap();
          break;
        }
      }

      this.delegateMethods = new Dictionary<String, MethodInfo>();
      // Reflects on the unwrapped object's runtime type, so the table lists the public methods
      // that object reports on this side of the boundary.
      foreach (MethodInfo m in this.delegte.GetType().GetMethods())
      {
        // Dictionary.Add throws ArgumentException on a repeated key, so the implementation type
        // must not expose two public methods with the same name.
        this.delegateMethods.Add(m.Name, m);
      }
    }

    /// <summary>
    /// The domain is unloaded when this driver is finalized, on a pool thread: Mono's finalizer
    /// thread has no remoting context to unload from, and at exit it waits on the unload until its
    /// shutdown timeout. CannotUnloadAppDomainException is caught because an exception thrown there
    /// would end the process.
    /// </summary>
    ~Driver()
    {
      // If the domain cannot be unloaded, the empty catch leaves it loaded and nothing retries the
      // unload.
      System.Threading.ThreadPool.QueueUserWorkItem(state =>
      {
        try
        {
          AppDomain.Unload(domain);
        }
        catch (CannotUnloadAppDomainException)
        {
        }
      });
    }

    /// <summary>
    /// Shared instance handed out by GetDriver. After replacement, the old instance's domain is
    /// unloaded only when that instance is finalized.
    /// </summary>
    private static Driver driver;

    /// <summary>
    /// After this call the next GetDriver builds a new Driver: a new domain and a new run of the
    /// implementation's entry point.
    /// </summary>
    public static void InvalidateDriver()
    {
      driver = null;
    }

    /// <summary>
    /// Creates the default driver on first use and returns that same instance until
    /// InvalidateDriver is called.
    /// </summary>
    public static Driver GetDriver()
    {
      if (driver == null)
        driver = new Driver();
      return driver;
    }

    /// <summary>
    /// Called before every delegated query. Below the soft budget it does nothing and leaves the
    /// counter unchanged. Above it, caches are cleared on the first over-budget call, then once
    /// every CACHE_CLEAR_CYCLE over-budget calls, or on any call above the hard budget.
    /// </summary>
    private void ConditionalClearCaches()
    {
      Int32 currentMemUsed;

      // Whole megabytes, rounded up by adding one, taken without forcing a collection. For
      // example, 210 MiB of heap gives 210 after the shift, so 211, which exceeds the soft budget
      // of 200 but not the hard budget of 250.
      currentMemUsed = (Int32)(1 + (GC.GetTotalMemory(false) >> 20));
      if (currentMemUsed > SOFT_MAX_MEMORY_BUDGET)
      {
        // Either the cache_clear_cycle has elapsed or we have exhausted our hard_max_memory_budget.
        if (cacheClearCounter % CACHE_CLEAR_CYCLE == 0 || currentMemUsed > HARD_MAX_MEMORY_BUDGET)
        {
          delegateMethods["ClearCaches"].Invoke(delegte, null);
          // The clear is itself a reflective call on the implementation object and throws
          // KeyNotFoundException if it has no public ClearCaches method.
          cacheClearCounter = 1;
        }
        else
        {
          // Counts only calls made while above the soft budget. Calls below it do not advance the
          // cycle.
          ++cacheClearCounter;
        }
      }
    }

    /// <summary>
    /// Looks up the method by name and invokes it with the arguments as given. An unknown name
    /// throws KeyNotFoundException, and any exception thrown by the target arrives wrapped in
    /// TargetInvocationException.
    /// </summary>
    private void PerformVoidDelegation(String mname, params Object[] args)
    {
      this.ConditionalClearCaches();
      this.delegateMethods[mname].Invoke(this.delegte, args);
    }

    /// <summary>
    /// Same lookup and invoke as PerformVoidDelegation, with the boxed result cast to T.
    /// </summary>
    private T PerformDelegation<T>(String mname, params Object[] args)
    {
      this.ConditionalClearCaches();
      // For value types the cast is an unbox, so the target's return type must be exactly T. A
      // boxed int where UInt64 is expected throws InvalidCastException, and a null result throws
      // NullReferenceException.
      return (T)(this.delegateMethods[mname].Invoke(this.delegte, args));
    }

    /// <summary>
    /// Registers source files for every class of one image that has an entry in mappings. Each
    /// class costs two cross-domain calls, plus a third when it is registered.
    /// </summary>
    public void AddSourceMappings(int asmIndex, IDictionary<String, List<String>> mappings)
    {
      int[] classes = ImageAllClasses(asmIndex);
      foreach (int clsIndex in classes)
      {
        // Class names are normalized before lookup: "/" and "+" both become ".", so "Outer+Inner"
        // and "Outer/Inner" both match a mappings key "Outer.Inner". Names with no key are
        // skipped.
        String className = ClassGetName(clsIndex);
        // Could be an array class...
        if (className != null)
        {
          // Normalize name before lookup.
          String normalizedName = className.Replace('/', '.').Replace('+', '.');
          // Could be a class for which we don't have source code...
          if (mappings.ContainsKey(normalizedName))
          {
            // The list is copied to an array, and the implementation receives the class index with
            // that array.
            this.PerformVoidDelegation("RegisterClassSourceFiles", clsIndex, mappings[normalizedName].ToArray());
          }
        }
      }

    }
    /// <summary>
    /// Each one-line query from here on passes its arguments unchanged to the implementation method
    /// of the same name and casts the result as PerformDelegation describes.
    /// </summary>
    public String GetPdbPath(int asmIndex) { return this.PerformDelegation<String>("GetPdbPath", asmIndex); }
    public String[] ClassGetSourceFiles(int clsIndex) { return this.PerformDelegation<String[]>("ClassGetSourceFiles", clsIndex); }
    public int ClassGetStaticCtor(int clsIndex) { return this.PerformDelegation<int>("ClassGetStaticCtor", clsIndex); }
    public int AttributeGetType(int attIndex) { return this.PerformDelegation<int>("AttributeGetType", attIndex); }
    public int AttributeArgumentCount(int attIndex) { return this.PerformDelegation<int>("AttributeArgumentCount", attIndex); }
    public int AttributeArgumentType(int attIndex, int argIndex) { return this.PerformDelegation<int>("AttributeArgumentType", attIndex, argIndex); }
    public String AttributeArgumentValue(int attIndex, int argIndex) { return this.PerformDelegation<String>("AttributeArgumentValue", attIndex, argIndex); }
    public int AttributeNamedArgumentCount(int attIndex) { return this.PerformDelegation<int>("AttributeNamedArgumentCount", attIndex); }
    public int AttributeNamedArgumentType(int attIndex, int argIndex) { return this.PerformDelegation<int>("AttributeNamedArgumentType", attIndex, argIndex); }
    public String AttributeNamedArgumentValue(int attIndex, int argIndex) { return this.PerformDelegation<String>("AttributeNamedArgumentValue", attIndex, argIndex); }
    public String AttributeNamedArgumentName(int attIndex, int argIndex) { return this.PerformDelegation<String>("AttributeNamedArgumentName", attIndex, argIndex); }
    public int[] MethodGetCustomAttributes(int methodIndex) { return this.PerformDelegation<int[]>("MethodGetCustomAttributes", methodIndex); }
    public int[] FieldGetCustomAttributes(int fieldIndex) { return this.PerformDelegation<int[]>("FieldGetCustomAttributes", fieldIndex); }
    public int[] MethodGetCustomParameterAttributes(int methodIndex, int parameter) { return this.PerformDelegation<int[]>("MethodGetCustomParameterAttributes", methodIndex, parameter); }
    public int[] ClassGetCustomAttributes(int clsIndex) { return this.PerformDelegation<int[]>("ClassGetCustomAttributes", clsIndex); }
    public int FindImage(string imagePath) { return this.PerformDelegation<int>("FindImage", imagePath); }
    public int GetImage(string shortName) { return this.PerformDelegation<int>("GetImage", shortName); }
    public int MethodGetMaxStackHeight(int index) { return this.PerformDelegation<int>("MethodGetMaxStackHeight", index); }
    public String ImageGetAssemblyName(int index) { return this.PerformDelegation<String>("ImageGetAssemblyName", index); }
    public String[] ImageGetRefrencedAssamblies(int asmIndex) { return this.PerformDelegation<String[]>("ImageGetRefrencedAssamblies", asmIndex); }
    /// <summary>
    /// Makes one cross-domain call per entry, passing the method index, the range start and length,
    /// the file name and the line number. An empty dictionary makes no call.
    /// </summary>
    public void AddLineMappings(int methodIndex, IDictionary<Range, LineInfo> mappings)
    {
      foreach (var pair in mappings)
      {
        this.PerformVoidDelegation("RegisterLineMappings",
                                   methodIndex, pair.Key.Start, pair.Key.Length, pair.Value.FileName, pair.Value.LineNumber);
      }

    }
    public String MethodGetSourceFileName(int methodIndex, UInt64 offset) { return this.PerformDelegation<String>("MethodGetSourceFileName", methodIndex, offset); }
    /// <summary>
    /// The implementation must return a boxed UInt64 for the unbox to succeed.
    /// </summary>
    public UInt64 MethodGetLineNumber(int methodIndex, UInt64 offset) { return this.PerformDelegation<UInt64>("MethodGetLineNumber", methodIndex, offset); }
    public Boolean MethodIsNative(int index) { return this.PerformDelegation<Boolean>("MethodIsNative", index); }
    public int MethodGetMaxLocals(int index) { return this.PerformDelegation<int>("MethodGetMaxLocals", index); }
    public int NumberOfClasses(int index) { return this.PerformDelegation<int>("NumberOfClasses", index); }
    /// <summary>
    /// Also the source of the class list walked by AddSourceMappings.
    /// </summary>
    public int[] ImageAllClasses(int asmIndex) { return this.PerformDelegation<int[]>("ImageAllClasses", asmIndex); }
    public int[] ClassGetDeclaredInterfaces(int clsIndex) { return this.PerformDelegation<int[]>("ClassGetDeclaredInterfaces", clsIndex); }
    public int[] ClassGetDeclaredStaticMethods(int clsIndex) { return this.PerformDelegation<int[]>("ClassGetDeclaredStaticMethods", clsIndex); }
    public int[] ClassGetDeclaredInstanceMethods(int clsIndex) { return this.PerformDelegation<int[]>("ClassGetDeclaredInstanceMethods", clsIndex); }
    public Boolean FieldIsPublic(int fieldIndex) { return this.PerformDelegation<Boolean>("FieldIsPublic", fieldIndex); }
    public Boolean FieldIsProtected(int fieldIndex) { return this.PerformDelegation<Boolean>("FieldIsProtected", fieldIndex); }
    public Boolean FieldIsFinal(int fieldIndex) { return this.PerformDelegation<Boolean>("FieldIsFinal", fieldIndex); }
    public int[] ClassGetDeclaredStaticFields(int clsIndex) { return this.PerformDelegation<int[]>("ClassGetDeclaredStaticFields", clsIndex); }
    public int[] ClassGetDeclaredInstanceFields(int clsIndex) { return this.PerformDelegation<int[]>("ClassGetDeclaredInstanceFields", clsIndex); }
    public int ClassGetParent(int clsIndex) { return this.PerformDelegation<int>("ClassGetParent", clsIndex); }
    public int ClassGetImage(int clsIndex) { return this.PerformDelegation<int>("ClassGetImage", clsIndex); }
    public int FindClass(int asmIndex, String clsName, String pkgName) { return this.PerformDelegation<int>("FindClass", asmIndex, clsName, pkgName); }
    public int MethodGetReturnType(int methodIndex) { return this.PerformDelegation<int>("MethodGetReturnType", methodIndex); }
    public int MethodGetNumberOfParameters(int methodIndex) { return this.PerformDelegation<int>("MethodGetNumberOfParameters", methodIndex); }
    public String MethodGetName(int methodIndex) { return this.PerformDelegation<String>("MethodGetName", methodIndex); }
    public Boolean MethodIsClassConstructor(int methodIndex) { return this.PerformDelegation<Boolean>("MethodIsClassConstructor", methodIndex); }
    public Boolean MethodIsSynchronized(int methodIndex) { return this.PerformDelegation<Boolean>("MethodIsSynchronized", methodIndex); }
    public String ClassGetName(int clsIndex) { return this.PerformDelegation<String>("ClassGetName", clsIndex); }
    public Boolean ClassIsPublic(int clsIndex) { return this.PerformDelegation<Boolean>("ClassIsPublic", clsIndex); }
    public Boolean ClassIsPrimitive(int clsIndex) { return this.PerformDelegation<Boolean>("ClassIsPrimitive", clsIndex); }
    public Boolean ClassIsReference(int clsIndex) { return this.PerformDelegation<Boolean>("ClassIsReference", clsIndex); }
    public Boolean ClassIsWith(int clsIndex) { return this.PerformDelegation<Boolean>("ClassIsWith", clsIndex); }
    public Boolean ClassIsTypeVar(int clsIndex) { return this.PerformDelegation<Boolean>("ClassIsTypeVar", clsIndex); }
    public Boolean ClassIsAbstract(int clsIndex) { return this.PerformDelegation<Boolean>("ClassIsAbstract", clsIndex); }
    public Boolean ClassIsInterface(int clsIndex) { return this.PerformDelegation<Boolean>("ClassIsInterface", clsIndex); }
    public Boolean ClassIsArray(int clsIndex) { return this.PerformDelegation<Boolean>("ClassIsArray", clsIndex); }
    public Boolean ClassIsPointer(int clsIndex) { return this.PerformDelegation<Boolean>("ClassIsPointer", clsIndex); }
    public Byte[] MethodGetBytecode(int methodIndex) { return this.PerformDelegation<Byte[]>("MethodGetBytecode", methodIndex); }
    public Boolean MethodIsStatic(int methodIndex) { return this.PerformDelegation<Boolean>("MethodIsStatic", methodIndex); }
    public Boolean MethodIsPrivate(int methodIndex) { return this.PerformDelegation<Boolean>("MethodIsPrivate", methodIndex); }
    public Boolean MethodIsInit(int methodIndex) { return this.PerformDelegation<Boolean>("MethodIsInit", methodIndex); }
    public Boolean MethodIsFinal(int methodIndex) { return this.PerformDelegation<Boolean>("MethodIsFinal", methodIndex); }
    public Boolean MethodIsAbstract(int methodIndex) { return this.PerformDelegation<Boolean>("MethodIsAbstract", methodIndex); }
    public Boolean MethodIsPublic(int methodIndex) { return this.PerformDelegation<Boolean>("MethodIsPublic", methodIndex); }
    public int ArrayGetElement(int arrayClsIndex) { return this.PerformDelegation<int>("ArrayGetElement", arrayClsIndex); }
    public int MethodGetHeaderSize(int methodIndex) { return this.PerformDelegation<int>("MethodGetHeaderSize", methodIndex); }
    public ExceptionEntry[] MethodGetHandlers(int methodIndex)
    {
      // The handler objects come from the implementation's domain as untyped proxies. Their fields
      // are read by property name through reflection and copied into local entries. The getters
      // are invoked: Mono's GetValue reads the proxy itself, not the object behind it. A renamed or
      // missing property causes a NullReferenceException here.
      object[] proxies = this.PerformDelegation<object[]>("MethodGetHandlers", methodIndex);
      // One local entry per proxy, so an empty handler array gives an empty result.
      ExceptionEntry[] results = new ExceptionEntry[proxies.Length];
      for (int i = 0; i<proxies.Length; i++)
      {
        Type t = proxies[i].GetType();
        // The properties are read in the order of the ExceptionEntry constructor's parameters.
        // Each int getter must return a boxed int exactly, or the cast throws
        // InvalidCastException.
        results[i] = new ExceptionEntry((String)t.GetProperty("HandlerKind").GetGetMethod().Invoke(proxies[i], null),
                                        (int)t.GetProperty("CatchTypeToken").GetGetMethod().Invoke(proxies[i], null), 
                                        (int)t.GetProperty("TryStart").GetGetMethod().Invoke(proxies[i], null),
                                        (int)t.GetProperty("TryLength").GetGetMethod().Invoke(proxies[i], null),
                                        (int)t.GetProperty("FilterStart").GetGetMethod().Invoke(proxies[i], null),
                                        (int)t.GetProperty("HandlerStart").GetGetMethod().Invoke(proxies[i], null),
                                        (int)t.GetProperty("HandlerLength").GetGetMethod().Invoke(proxies[i], null));
      }
      return results;
    }
    public int MethodGetParameterType(int methodIndex, int paramIndex) { return this.PerformDelegation<int>("MethodGetParameterType", methodIndex, paramIndex); }
    public String PrimitiveGetName(int index) { return this.PerformDelegation<String>("PrimitiveGetName", index); }
    public int WithGetParam(int clsIndex, int paramIndex) { return this.PerformDelegation<int>("WithGetParam", clsIndex, paramIndex); }
    public int RefGetReferrent(int clsIndex) { return this.PerformDelegation<int>("RefGetReferrent", clsIndex); }
    public String ResolveStringToken(int methodIndex, int token) { return this.PerformDelegation<String>("ResolveStringToken", methodIndex, token); }
    public int WithGetNumParams(int clsIndex) { return this.PerformDelegation<int>("WithGetNumParams", clsIndex); }
    public int MethodGetDeclaringClass(int methodIndex) { return this.PerformDelegation<int>("MethodGetDeclaringClass", methodIndex); }
    public int ResolveMethodToken(int methodIndex, int token) { return this.PerformDelegation<int>("ResolveMethodToken", methodIndex, token); }
    public int ResolveFieldToken(int methodIndex, int token) { return this.PerformDelegation<int>("ResolveFieldToken", methodIndex, token); }
    public Boolean FieldIsStatic(int fieldIndex) { return this.PerformDelegation<Boolean>("FieldIsStatic", fieldIndex); }
    public int FieldGetType(int fieldIndex) { return this.PerformDelegation<int>("FieldGetType", fieldIndex); }
    public int FieldDeclaringClass(int fieldIndex) { return this.PerformDelegation<int>("FieldDeclaringClass", fieldIndex); }
    public Boolean ClassIsValueType(int clsIndex) { return this.PerformDelegation<Boolean>("ClassIsValueType", clsIndex); }
    public int MethodGetLocalVariableType(int methodIndex, int localIndex) { return this.PerformDelegation<int>("MethodGetLocalVariableType", methodIndex, localIndex); }
    public int MethodGetAccessMask(int methodIndex) { return this.PerformDelegation<int>("MethodGetAccessMask", methodIndex); }
    public String FieldGetName(int fieldIndex) { return this.PerformDelegation<String>("FieldGetName", fieldIndex); }
    public int ResolveTypeToken(int methodIndex, int token) { return this.PerformDelegation<int>("ResolveTypeToken", methodIndex, token); }
    public int WithGetBase(int index) { return this.PerformDelegation<int>("WithGetBase", index); }
    public int PointerGetReferrent(int clsIndex) { return this.PerformDelegation<int>("PointerGetReferrent", clsIndex); }
    public int MethodNumberOfOutParameters(int methodIndex) { return this.PerformDelegation<int>("MethodNumberOfOutParameters", methodIndex); }
  }



  /// <summary>
  /// Deriving from MarshalByRefObject means an instance handed to another domain is reached through
  /// a proxy rather than copied. All fields are set once in the constructor and never change.
  /// </summary>
  public class ExceptionEntry : MarshalByRefObject
  {
    private readonly String handlerKind;
    private readonly int catchTypeToken;
    private readonly int tryStart;
    private readonly int tryLength;
    private readonly int filterStart;
    private readonly int handlerStart;
    private readonly int handlerLength;

    public ExceptionEntry(String handlerKind,
                          int catchTypeToken,
                          int tryStart,
                          int tryLength,
                          int filterStart,
                          int handlerStart,
                          int handlerLength
                          )
    {
      this.handlerKind = handlerKind;
      this.catchTypeToken = catchTypeToken;
      this.tryStart = tryStart;
      this.tryLength = tryLength;
      this.filterStart = filterStart;
      this.handlerStart = handlerStart;
      this.handlerLength = handlerLength;
    }

    /// <summary>
    /// These property names are the same ones MethodGetHandlers reads by name from the
    /// implementation's handler proxies.
    /// </summary>
    public int CatchTypeToken { get { return this.catchTypeToken; } }
    public int TryStart { get { return this.tryStart; } }
    public int FilterStart { get { return this.filterStart; } }
    public int TryLength { get { return this.tryLength; } }
    public int HandlerStart { get { return this.handlerStart; } }
    public String HandlerKind { get { return this.handlerKind; } }
    public int HandlerLength { get { return this.handlerLength; } }
  }

  /// <summary>
  /// Records one opcode, its byte offset and the method it belongs to. None of these values change
  /// after construction.
  /// </summary>
  public abstract class ILInstruction
  {
    private readonly OpCode opcode;
    private readonly int offset;
    private readonly MethodBase enclosingMethod;

    protected ILInstruction(MethodBase enclosingMethod, OpCode opcode, int offset)
    {
      this.opcode = opcode;
      this.offset = offset;
      this.enclosingMethod = enclosingMethod;
    }

    /// <summary>
    /// Format is "IL_" plus the offset in lowercase hex, padded to at least four digits, then the
    /// method in brackets and the opcode. For example, offset 26 in method M with ldarg.0 gives
    /// "IL_001a: [M] ldarg.0".
    /// </summary>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder("IL_");

      string hex = Convert.ToString(this.offset, 16);
      // Pads only when the hex text is shorter than four digits. An offset such as 0x12345 prints
      // all five digits, and a negative offset prints as eight hex digits in two's complement.
      for (int i = 0; i < 4 - hex.Length; ++i)
      {
        sb.Append('0');
      }
      sb.Append(hex);

      sb.Append(": [");
      sb.Append(this.enclosingMethod);
      sb.Append("] ");
      // OpCode's ToString gives the opcode's name, such as "ldarg.0".
      sb.Append(this.opcode);

      return sb.ToString();
    }

    public OpCode Opcode { get { return this.opcode; } }
    public int Offset { get { return this.offset; } }
    public MethodBase EnclosingMethodBody { get { return this.enclosingMethod; } }
  }
}
