using System;

using CSharp;

namespace Example
{
  /// <summary>
  /// Lists an assembly's classes through CSharp.Driver, as a program that loads this library would:
  /// each class with its parent, and each method it declares with its parameter count.
  /// </summary>
  class Program
  {
    static int Main(string[] args)
    {
      if (args.Length != 1)
      {
        Console.Error.WriteLine("usage: Example.exe path/to/Some.dll");
        return 2;
      }
      Driver driver = Driver.GetDriver();
      int image = driver.FindImage(args[0]);
      if (image == -1)
      {
        Console.Error.WriteLine("no such file: " + args[0]);
        return 1;
      }
      foreach (int cls in driver.ImageAllClasses(image))
      {
        int parent = driver.ClassGetParent(cls);
        Console.WriteLine(driver.ClassGetName(cls) + " : " + (parent == -1 ? "(none)" : driver.ClassGetName(parent)));
        foreach (int method in driver.ClassGetDeclaredStaticMethods(cls))
          Console.WriteLine("  static " + driver.MethodGetName(method) + " (" + driver.MethodGetNumberOfParameters(method) + ")");
        foreach (int method in driver.ClassGetDeclaredInstanceMethods(cls))
          Console.WriteLine("  " + driver.MethodGetName(method) + " (" + driver.MethodGetNumberOfParameters(method) + ")");
      }
      return 0;
    }
  }
}
