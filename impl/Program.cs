namespace CSharpImpl
{
  /// <summary>
  /// CSharp.Driver runs this entry point in its own domain before it creates Driver there. The
  /// queries come through that object, so there is nothing to do here.
  /// </summary>
  class Program
  {
    static void Main(string[] args)
    {
    }
  }
}
