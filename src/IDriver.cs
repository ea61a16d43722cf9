namespace Common
{
    /// <summary>
    /// The type that CSharp.Driver is handed on as. It declares no members: nothing calls
    /// through it.
    /// </summary>
    public interface IDriver
    {
    }
}
