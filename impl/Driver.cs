/*
 * Answers reflection queries about assemblies by interning every Assembly, Type, MethodBase and
 * FieldInfo it returns in a table per kind, so callers hold only int handles and the same object
 * always maps back to the same handle. Each query turns its handles back into reflection objects,
 * asks them, and interns whatever objects the answer contains, with null answers becoming -1.
 * Method bodies go through a cache keyed by method handle that ClearCaches may empty at any time.
 * Custom attributes are numbered once per place they sit on. Source files and line ranges are
 * known only after a caller registers them, and offset lookups then search those ranges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using CSharp;

namespace CSharpImpl
{
  /// <summary>
  /// The implementation that CSharp.Driver creates in its own domain and calls by name. Images,
  /// classes, methods, fields and custom attributes are handed out as indexes into tables that
  /// live as long as the domain. It stays in its domain and is reached through a proxy.
  /// </summary>
  public class Driver : MarshalByRefObject
  {
    /// <summary>
    /// -1 is never a List position, so every table can use it to mean no object.
    /// </summary>
    private const int INVALID_HANDLE = -1;

    /// <summary>
    /// Callers add Static or Instance to these flags. DeclaredOnly leaves out inherited members,
    /// and both Public and NonPublic are needed because reflection returns neither kind without
    /// them.
    /// </summary>
    private const BindingFlags DECLARED = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Items and their indexes, one table per kind of handle.
    /// </summary>
    private class Table<T>
    {
      /// <summary>
      /// items maps an index to its object and indexes maps the object back. Both are filled in the
      /// same step, so the item at position i always has index i.
      /// </summary>
      private readonly List<T> items = new List<T>();
      private readonly Dictionary<T, int> indexes = new Dictionary<T, int>();

      /// <summary>
      /// Interns the item: an unseen item is appended and gets the next index, while a seen one
      /// keeps its old index. For example, interning typeof(int), typeof(string) and then
      /// typeof(int) again gives 0, 1 and 0. Whether two items count as the same is decided by
      /// their Equals and GetHashCode.
      /// </summary>
      public int this[T item]
      {
        get
        {
          // Reflection's null answers (no base type, no static constructor, name not found) become
          // -1 and are never stored.
          if (item == null)
            return INVALID_HANDLE;
          int index;
          if (!this.indexes.TryGetValue(item, out index))
          {
            index = this.items.Count;
            this.items.Add(item);
            this.indexes.Add(item, index);
          }
          return index;
        }
      }

      /// <summary>
      /// This is the reverse lookup. An index this table never handed out, -1 included, throws from
      /// the List indexer.
      /// </summary>
      public T this[int index] { get { return this.items[index]; } }

      public int[] All(IEnumerable<T> found)
      {
        // Items are interned in enumeration order, so the handle array lines up with the
        // reflection array it came from.
        return found.Select(item => this[item]).ToArray();
      }
    }

    private readonly Table<Assembly> images = new Table<Assembly>();
    private readonly Table<Type> classes = new Table<Type>();
    private readonly Table<MethodBase> methods = new Table<MethodBase>();
    private readonly Table<FieldInfo> fields = new Table<FieldInfo>();
    /// <summary>
    /// An attribute handle is a position in this list. There is no reverse dictionary, because each
    /// CustomAttributeData read is a new object.
    /// </summary>
    private readonly List<CustomAttributeData> attributes = new List<CustomAttributeData>();

    // CustomAttributeData objects are new on every read, so each place's attributes are numbered
    // once and their handles kept.
    private readonly Dictionary<Object, int[]> attributesOf = new Dictionary<Object, int[]>();
    /// <summary>
    /// Keyed by class handle and filled only by RegisterClassSourceFiles.
    /// </summary>
    private readonly Dictionary<int, String[]> sourceFiles = new Dictionary<int, String[]>();
    /// <summary>
    /// For each method handle, holds the registered IL ranges with their file and line.
    /// </summary>
    private readonly Dictionary<int, Dictionary<Range, LineInfo>> lines = new Dictionary<int, Dictionary<Range, LineInfo>>();

    // Only a cache: ClearCaches empties it, and bodies are read again when asked for.
    private readonly Dictionary<int, MethodBody> bodies = new Dictionary<int, MethodBody>();

    /// <summary>
    /// No lease: the handles are kept for the life of the domain, however long the caller is idle.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      // Returning a null lease gives the remote object an infinite lifetime.
      return null;
    }

    public void ClearCaches()
    {
      // Only bodies are dropped. Handle tables and attribute numbers stay, so every handle handed
      // out earlier stays valid.
      this.bodies.Clear();
    }

    // Images

    public int FindImage(String path)
    {
      // A missing file gives -1 without loading anything. Otherwise the full path is loaded and
      // the Assembly interned, so the same Assembly object gets the handle it already had.
      return File.Exists(path) ? this.images[Assembly.LoadFrom(Path.GetFullPath(path))] : INVALID_HANDLE;
    }

    public int GetImage(String shortName)
    {
      // An assembly already loaded in the domain under this short name is reused, so an image
      // opened earlier by FindImage answers here with its existing handle.
      Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == shortName);
      if (assembly == null)
      {
        try
        {
          // When the name cannot be found, Assembly.Load throws FileNotFoundException, which is an
          // IOException; assembly then stays null and the result is -1.
          assembly = Assembly.Load(shortName);
        }
        catch (IOException)
        {
        }
      }
      return this.images[assembly];
    }

    public String ImageGetAssemblyName(int image) { return this.images[image].GetName().Name; }

    public String[] ImageGetRefrencedAssamblies(int image)
    {
      // Only short names are returned; versions and public keys are dropped.
      return this.images[image].GetReferencedAssemblies().Select(name => name.Name).ToArray();
    }

    public String GetPdbPath(int image)
    {
      // Looks only next to the loaded file, under the same name with a .pdb extension.
      String pdb = Path.ChangeExtension(this.images[image].Location, ".pdb");
      return File.Exists(pdb) ? pdb : null;
    }

    /// <summary>
    /// Counts every type the assembly defines, including nested and non-public ones, which is the
    /// same set ImageAllClasses returns.
    /// </summary>
    public int NumberOfClasses(int image) { return this.images[image].GetTypes().Length; }
    public int[] ImageAllClasses(int image) { return this.classes.All(this.images[image].GetTypes()); }

    // Classes

    public int FindClass(int image, String clsName, String pkgName)
    {
      // A null or empty package means the class has no namespace. Nested classes use '+', so
      // "Sample`1+Nested" in "CSharp.Tests" becomes "CSharp.Tests.Sample`1+Nested".
      String name = String.IsNullOrEmpty(pkgName) ? clsName : pkgName + "." + clsName;
      // With throwOnError false, an unknown name comes back as null and so gives -1.
      return this.classes[this.images[image].GetType(name, false)];
    }

    public String ClassGetName(int cls) { return this.classes[cls].FullName; }
    /// <summary>
    /// Object and interfaces have no BaseType, so they give -1.
    /// </summary>
    public int ClassGetParent(int cls) { return this.classes[this.classes[cls].BaseType]; }
    public int ClassGetImage(int cls) { return this.images[this.classes[cls].Assembly]; }

    public int[] ClassGetDeclaredInterfaces(int cls)
    {
      Type type = this.classes[cls];
      // Interfaces already implemented by the base class are subtracted, so only the ones this
      // class adds are listed. A type with no base subtracts nothing.
      Type[] inherited = type.BaseType == null ? Type.EmptyTypes : type.BaseType.GetInterfaces();
      return this.classes.All(type.GetInterfaces().Except(inherited));
    }

    private int[] DeclaredMethods(int cls, BindingFlags kind)
    {
      Type type = this.classes[cls];
      // Constructors follow the methods. With Static, the .cctor is among them, so the handle from
      // ClassGetStaticCtor also appears in the static list.
      return this.methods.All(type.GetMethods(DECLARED | kind).Concat<MethodBase>(type.GetConstructors(DECLARED | kind)));
    }

    public int[] ClassGetDeclaredStaticMethods(int cls) { return this.DeclaredMethods(cls, BindingFlags.Static); }
    public int[] ClassGetDeclaredInstanceMethods(int cls) { return this.DeclaredMethods(cls, BindingFlags.Instance); }
    public int[] ClassGetDeclaredStaticFields(int cls) { return this.fields.All(this.classes[cls].GetFields(DECLARED | BindingFlags.Static)); }
    public int[] ClassGetDeclaredInstanceFields(int cls) { return this.fields.All(this.classes[cls].GetFields(DECLARED | BindingFlags.Instance)); }
    /// <summary>
    /// TypeInitializer is null for a class without a static constructor, which gives -1.
    /// </summary>
    public int ClassGetStaticCtor(int cls) { return this.methods[this.classes[cls].TypeInitializer]; }

    /// <summary>
    /// IsPublic is false for every nested type, so a public nested class is caught by
    /// IsNestedPublic.
    /// </summary>
    public Boolean ClassIsPublic(int cls) { return this.classes[cls].IsPublic || this.classes[cls].IsNestedPublic; }
    public Boolean ClassIsPrimitive(int cls) { return this.classes[cls].IsPrimitive; }
    public Boolean ClassIsAbstract(int cls) { return this.classes[cls].IsAbstract; }
    public Boolean ClassIsInterface(int cls) { return this.classes[cls].IsInterface; }
    public Boolean ClassIsValueType(int cls) { return this.classes[cls].IsValueType; }
    public Boolean ClassIsArray(int cls) { return this.classes[cls].IsArray; }
    public Boolean ClassIsPointer(int cls) { return this.classes[cls].IsPointer; }
    public Boolean ClassIsReference(int cls) { return this.classes[cls].IsByRef; }
    public Boolean ClassIsTypeVar(int cls) { return this.classes[cls].IsGenericParameter; }
    public Boolean ClassIsWith(int cls) { return this.classes[cls].IsConstructedGenericType; }
    /// <summary>
    /// These three methods call GetElementType without checking the kind of type; a type with no
    /// element type gives null and so -1.
    /// </summary>
    public int RefGetReferrent(int cls) { return this.classes[this.classes[cls].GetElementType()]; }
    public int PointerGetReferrent(int cls) { return this.classes[this.classes[cls].GetElementType()]; }
    public int ArrayGetElement(int cls) { return this.classes[this.classes[cls].GetElementType()]; }
    /// <summary>
    /// Expects a constructed generic type, one for which ClassIsWith is true;
    /// GetGenericTypeDefinition throws InvalidOperationException on a type that is not generic.
    /// </summary>
    public int WithGetBase(int cls) { return this.classes[this.classes[cls].GetGenericTypeDefinition()]; }
    public int WithGetNumParams(int cls) { return this.classes[cls].GetGenericArguments().Length; }
    public int WithGetParam(int cls, int param) { return this.classes[this.classes[cls].GetGenericArguments()[param]]; }
    public String PrimitiveGetName(int cls) { return this.classes[cls].Name; }

    // Methods and fields

    public String MethodGetName(int method) { return this.methods[method].Name; }
    public int MethodGetDeclaringClass(int method) { return this.classes[this.methods[method].DeclaringType]; }

    public int MethodGetReturnType(int method)
    {
      MethodInfo info = this.methods[method] as MethodInfo;
      // Constructors are ConstructorInfo rather than MethodInfo, so they report the void class as
      // their return type.
      return this.classes[info == null ? typeof(void) : info.ReturnType];
    }

    public int MethodGetNumberOfParameters(int method) { return this.methods[method].GetParameters().Length; }
    public int MethodGetParameterType(int method, int param) { return this.classes[this.methods[method].GetParameters()[param].ParameterType]; }
    /// <summary>
    /// Counts only parameters carrying the out flag; plain ref parameters are not counted.
    /// </summary>
    public int MethodNumberOfOutParameters(int method) { return this.methods[method].GetParameters().Count(p => p.IsOut); }
    public Boolean MethodIsStatic(int method) { return this.methods[method].IsStatic; }
    public Boolean MethodIsPrivate(int method) { return this.methods[method].IsPrivate; }
    public Boolean MethodIsPublic(int method) { return this.methods[method].IsPublic; }
    public Boolean MethodIsFinal(int method) { return this.methods[method].IsFinal; }
    public Boolean MethodIsAbstract(int method) { return this.methods[method].IsAbstract; }
    /// <summary>
    /// Init means an instance constructor; a static ConstructorInfo is the .cctor.
    /// </summary>
    public Boolean MethodIsInit(int method) { return this.methods[method] is ConstructorInfo && !this.methods[method].IsStatic; }
    public Boolean MethodIsClassConstructor(int method) { return this.methods[method] is ConstructorInfo && this.methods[method].IsStatic; }

    public Boolean MethodIsSynchronized(int method)
    {
      return (this.methods[method].GetMethodImplementationFlags() & MethodImplAttributes.Synchronized) != 0;
    }

    public Boolean MethodIsNative(int method)
    {
      MethodImplAttributes impl = this.methods[method].GetMethodImplementationFlags();
      // Any one of three marks counts: a P/Invoke import, a runtime internal call, or a body whose
      // code type is native rather than IL.
      return (this.methods[method].Attributes & MethodAttributes.PinvokeImpl) != 0
        || (impl & MethodImplAttributes.InternalCall) != 0
        || (impl & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.Native;
    }

    public int MethodGetAccessMask(int method) { return (int)(this.methods[method].Attributes & MethodAttributes.MemberAccessMask); }

    public String FieldGetName(int field) { return this.fields[field].Name; }
    public int FieldGetType(int field) { return this.classes[this.fields[field].FieldType]; }
    public int FieldDeclaringClass(int field) { return this.classes[this.fields[field].DeclaringType]; }
    public Boolean FieldIsPublic(int field) { return this.fields[field].IsPublic; }
    public Boolean FieldIsProtected(int field) { return this.fields[field].IsFamily; }
    public Boolean FieldIsStatic(int field) { return this.fields[field].IsStatic; }
    /// <summary>
    /// A readonly field is InitOnly and a const field is Literal; both count as final.
    /// </summary>
    public Boolean FieldIsFinal(int field) { return this.fields[field].IsInitOnly || this.fields[field].IsLiteral; }

    // Method bodies

    private MethodBody Body(int method)
    {
      MethodBody body;
      // A method with no IL, such as an abstract or extern one, has a null body. That null is
      // cached too, because TryGetValue still finds the key.
      if (!this.bodies.TryGetValue(method, out body))
      {
        body = this.methods[method].GetMethodBody();
        this.bodies.Add(method, body);
      }
      return body;
    }

    public Byte[] MethodGetBytecode(int method)
    {
      MethodBody body = this.Body(method);
      // A missing body gives empty bytecode here, and 0 stack and 0 locals below, rather than an
      // error.
      return body == null ? new Byte[0] : body.GetILAsByteArray();
    }

    public int MethodGetMaxStackHeight(int method)
    {
      MethodBody body = this.Body(method);
      return body == null ? 0 : body.MaxStackSize;
    }

    public int MethodGetMaxLocals(int method)
    {
      MethodBody body = this.Body(method);
      return body == null ? 0 : body.LocalVariables.Count;
    }

    /// <summary>
    /// Needs a method that has a body; local is a 0-based index below MethodGetMaxLocals.
    /// </summary>
    public int MethodGetLocalVariableType(int method, int local) { return this.classes[this.Body(method).LocalVariables[local].LocalType]; }

    public int MethodGetHeaderSize(int method)
    {
      MethodBody body = this.Body(method);
      if (body == null)
        return 0;
      // A tiny header is one byte; anything that it cannot hold takes the 12-byte fat header.
      Boolean tiny = body.GetILAsByteArray().Length < 64 && body.MaxStackSize <= 8
        && body.LocalVariables.Count == 0 && body.ExceptionHandlingClauses.Count == 0;
      // Example: 10 bytes of IL with a stack of 2 and no locals or handlers gives 1. A single
      // local, a single handler, or 64 bytes of IL gives 12.
      return tiny ? 1 : 12;
    }

    public object[] MethodGetHandlers(int method)
    {
      MethodBody body = this.Body(method);
      if (body == null)
        return new object[0];
      // Produces one entry per clause, in the body's order. The kind is the flag's name, such as
      // "Clause", "Filter" or "Finally". The catch type token is filled in only for a typed catch
      // and the filter start only for a filter; every other kind gets 0.
      return body.ExceptionHandlingClauses.Select(c => (object)new ExceptionEntry(
        c.Flags.ToString(),
        c.Flags == ExceptionHandlingClauseOptions.Clause ? this.TypeToken(this.methods[method].Module, c.CatchType) : 0,
        c.TryOffset,
        c.TryLength,
        c.Flags == ExceptionHandlingClauseOptions.Filter ? c.FilterOffset : 0,
        c.HandlerOffset,
        c.HandlerLength)).ToArray();
    }

    /// <summary>
    /// The token that the module uses for the type: its own TypeDef, else the TypeRef that resolves
    /// to it, found by walking the module's TypeRef table until a token past its end.
    /// </summary>
    private int TypeToken(Module module, Type type)
    {
      if (type.Module == module)
        return type.MetadataToken;
      // Starts at the first row of the TypeRef table and counts up with no upper bound. The loop
      // ends only on a match or an ArgumentException.
      for (int token = 0x01000001; ; token++)
      {
        try
        {
          // Rows whose assembly or type cannot be loaded throw TypeLoadException or IOException;
          // they are skipped and the walk goes on.
          if (module.ResolveType(token) == type)
            return token;
        }
        catch (TypeLoadException)
        {
        }
        catch (IOException)
        {
        }
        catch (ArgumentException)
        {
          // A token past the end of the table makes ResolveType throw ArgumentOutOfRangeException,
          // which is an ArgumentException. 0 then means no token was found, the same value a
          // handler without a catch type gets.
          return 0;
        }
      }
    }

    // Tokens: resolved in the method's module with the generic arguments of its class and its own.

    private Type[] ClassArguments(MethodBase method)
    {
      // The declaring class's generic arguments let tokens that name its type parameters resolve.
      // A method with no declaring type has none.
      return method.DeclaringType == null ? Type.EmptyTypes : method.DeclaringType.GetGenericArguments();
    }

    private Type[] MethodArguments(MethodBase method)
    {
      // Constructors cannot have type parameters of their own, so they get an empty list.
      return method is ConstructorInfo ? Type.EmptyTypes : method.GetGenericArguments();
    }

    public String ResolveStringToken(int method, int token) { return this.methods[method].Module.ResolveString(token); }

    public int ResolveMethodToken(int method, int token)
    {
      MethodBase m = this.methods[method];
      // The result is interned like any other method, so a method reached by name and one reached
      // by a call token get the same handle.
      return this.methods[m.Module.ResolveMethod(token, this.ClassArguments(m), this.MethodArguments(m))];
    }

    public int ResolveFieldToken(int method, int token)
    {
      MethodBase m = this.methods[method];
      return this.fields[m.Module.ResolveField(token, this.ClassArguments(m), this.MethodArguments(m))];
    }

    public int ResolveTypeToken(int method, int token)
    {
      MethodBase m = this.methods[method];
      return this.classes[m.Module.ResolveType(token, this.ClassArguments(m), this.MethodArguments(m))];
    }

    // Custom attributes

    private int[] Attributes(Object place, Func<IList<CustomAttributeData>> read)
    {
      int[] handles;
      // place is a Type, a MethodBase, a FieldInfo or a (method, parameter) tuple; its equality
      // decides whether a later read reuses the stored handles.
      if (!this.attributesOf.TryGetValue(place, out handles))
      {
        // read runs only on the first visit, and the handles are numbered in the order reflection
        // returns the attributes.
        handles = read().Select(attribute =>
        {
          this.attributes.Add(attribute);
          // The handle is the position just appended, so the third attribute ever read gets 2.
          return this.attributes.Count - 1;
        }).ToArray();
        this.attributesOf.Add(place, handles);
      }
      return handles;
    }

    public int[] ClassGetCustomAttributes(int cls) { return this.Attributes(this.classes[cls], this.classes[cls].GetCustomAttributesData); }
    public int[] MethodGetCustomAttributes(int method) { return this.Attributes(this.methods[method], this.methods[method].GetCustomAttributesData); }
    public int[] FieldGetCustomAttributes(int field) { return this.Attributes(this.fields[field], this.fields[field].GetCustomAttributesData); }

    public int[] MethodGetCustomParameterAttributes(int method, int parameter)
    {
      // Tuple compares its items, so the same method and parameter index find the same entry
      // again. parameter must be below MethodGetNumberOfParameters.
      return this.Attributes(Tuple.Create(this.methods[method], parameter), this.methods[method].GetParameters()[parameter].GetCustomAttributesData);
    }

    private static String Text(CustomAttributeTypedArgument argument)
    {
      // Invariant culture keeps numbers free of locale formatting. A Type value prints as its full
      // name, such as "System.Int32", and a null value stays null.
      return argument.Value == null ? null : Convert.ToString(argument.Value, CultureInfo.InvariantCulture);
    }

    public int AttributeGetType(int att) { return this.classes[this.attributes[att].AttributeType]; }
    /// <summary>
    /// Constructor arguments are counted by position; named arguments, the fields and properties
    /// set by name, are counted separately.
    /// </summary>
    public int AttributeArgumentCount(int att) { return this.attributes[att].ConstructorArguments.Count; }
    public int AttributeArgumentType(int att, int arg) { return this.classes[this.attributes[att].ConstructorArguments[arg].ArgumentType]; }
    public String AttributeArgumentValue(int att, int arg) { return Text(this.attributes[att].ConstructorArguments[arg]); }
    public int AttributeNamedArgumentCount(int att) { return this.attributes[att].NamedArguments.Count; }
    public int AttributeNamedArgumentType(int att, int arg) { return this.classes[this.attributes[att].NamedArguments[arg].TypedValue.ArgumentType]; }
    public String AttributeNamedArgumentValue(int att, int arg) { return Text(this.attributes[att].NamedArguments[arg].TypedValue); }
    public String AttributeNamedArgumentName(int att, int arg) { return this.attributes[att].NamedArguments[arg].MemberName; }

    // Source files and lines

    public void RegisterClassSourceFiles(int cls, String[] files)
    {
      // A second call for the same class replaces the earlier list.
      this.sourceFiles[cls] = files;
    }

    public String[] ClassGetSourceFiles(int cls)
    {
      String[] files;
      // A class that was never registered gives an empty array, not null.
      return this.sourceFiles.TryGetValue(cls, out files) ? files : new String[0];
    }

    public void RegisterLineMappings(int method, UInt64 start, UInt64 length, String fileName, UInt64 lineNumber)
    {
      Dictionary<Range, LineInfo> ranges;
      // The first mapping registered for a method creates its range dictionary.
      if (!this.lines.TryGetValue(method, out ranges))
      {
        ranges = new Dictionary<Range, LineInfo>();
        this.lines.Add(method, ranges);
      }
      // A range with the same start and length as an earlier one overwrites it.
      ranges[new Range(start, length)] = new LineInfo(fileName, lineNumber);
    }

    private LineInfo Line(int method, UInt64 offset)
    {
      Dictionary<Range, LineInfo> ranges;
      if (!this.lines.TryGetValue(method, out ranges))
        return null;
      // Takes the first range, in the dictionary's order, that contains offset. It gives null when
      // none does or when the method has no ranges.
      return ranges.Where(pair => pair.Key.Contains(offset)).Select(pair => pair.Value).FirstOrDefault();
    }

    public String MethodGetSourceFileName(int method, UInt64 offset)
    {
      LineInfo line = this.Line(method, offset);
      // A miss is reported with CSharp.Driver's invalid markers rather than null or zero.
      return line == null ? CSharp.Driver.INVALID_SOURCE_FILE : line.FileName;
    }

    public UInt64 MethodGetLineNumber(int method, UInt64 offset)
    {
      LineInfo line = this.Line(method, offset);
      return line == null ? CSharp.Driver.INVALID_LINE_NUMBER : line.LineNumber;
    }
  }
}
