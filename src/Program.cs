using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class Program
    {
        string s = "abc";
        public void F()
        {
            int i = 5;
            int j = 7;
            Console.WriteLine(i + j);
            Console.WriteLine(s);
        }

        static void Main(string[] args)
        {
            // The first argument names the assembly, made absolute as LoadFile needs; with none the
            // fixed path is used. LoadFile throws if the file is missing.
            Assembly a = Assembly.LoadFile(args.Length > 0 ? Path.GetFullPath(args[0]) : @"C:\temp\disassembly\SampleProvider\bin\Debug\SampleProvider.dll");
            foreach (Module m in a.GetModules())
                foreach (Type t in m.GetTypes())
                    if (t.IsClass && !t.IsAbstract)
                        foreach (MethodInfo mi in t.GetMethods())
                        {
                            ILReader reader = new ILReader(mi);
                            Console.WriteLine(reader);
                        }
            Console.ReadLine();
        }
    }
}
