/*
 * Declares sample types whose shapes and bodies matter more than what they do. A generic unsafe
 * class carries static, readonly, const, pointer and generic fields, a static constructor, ref and
 * out parameters, a sealed override, a synchronized method and a nested type. An attribute class
 * is applied with positional and named arguments. A static class has bodies with a switch, a loop,
 * nested exception handlers with a filter, and type and string tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// The pointer and list fields are only read through the driver.
#pragma warning disable 169, 649

namespace CSharp.Tests
{
  /// <summary>
  /// Small classes for the tests to disassemble and to ask the driver about.
  /// </summary>
  public abstract class SampleBase : IDisposable
  {
    public void Dispose()
    {
    }

    public abstract void Run();

    [DllImport("libc")]
    protected static extern int getpid();
  }

  public unsafe class Sample<T> : SampleBase, IComparable
  {
    public static readonly int Count;
    protected const String Name = "sample";
    public int[] Numbers;
    private int* pointer;
    internal List<int> list;
    private T item;

    static Sample()
    {
      Count = 3;
    }

    public Sample(T item)
    {
      this.item = item;
    }

    public int CompareTo(object other)
    {
      return 0;
    }

    public static void Swap(ref int a, out int b, T c)
    {
      // The out parameter b must be assigned before the method returns.
      b = a;
    }

    public sealed override void Run()
    {
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private void Locked()
    {
    }

    public class Nested
    {
    }
  }

  public class NoteAttribute : Attribute
  {
    public NoteAttribute(String text, int level)
    {
    }

    public Type Kind { get; set; }
    public String Extra;
  }

  [Note("class", 1, Kind = typeof(int))]
  public class Bodies
  {
    [Note("field", 2)]
    public static String Text = "text";

    public static long Empty()
    {
      return 0;
    }

    [Note("method", 3, Extra = null)]
    public static long Operands([Note("parameter", 4)] int k)
    {
      switch (k)
      {
        case 0:
          // Needs more than 32 bits, so the L suffix makes it a 64-bit literal.
          return 0x123456789L;
        case 1:
          return Text.Length;
        case 2:
          return Empty();
      }
      // For k = 105 the loop stops at 100 and returns 100; for k = 3 or any negative k it returns
      // k unchanged.
      while (k > 100)
        k--;
      return k;
    }

    public static int Handlers(String path)
    {
      int n = 0;
      try
      {
        try
        {
          n = File.ReadAllText(path).Length;
        }
        catch (IOException)
        {
          n = -1;
        }
        catch (Exception e) when (e.Message.Length > 0)
        {
          // The filter catches only non-IO exceptions with a non-empty message; any other
          // exception propagates after the finally block has run.
          n = -2;
        }
      }
      finally
      {
        // Runs on every exit, so the method returns the text length plus one, 0 after an
        // IOException, or -1 after a filtered exception.
        n++;
      }
      return n;
    }

    public static Type Tokens()
    {
      Console.WriteLine("token" + Text);
      return typeof(Bodies);
    }
  }
}
