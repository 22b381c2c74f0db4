namespace MaxMind.Db.Generated;

internal static class SourceGeneratedRegistration
{
    /// <summary>
    /// Registers the dictionary the databases are read into with the MaxMind.Db runtime.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        // The databases are read as Dictionary<string, object>, so the runtime needs this factory
        // and add to build them; the capacity it passes presizes each one.
        global::MaxMind.Db.SourceGeneratorSupport.RegisterDictionary<global::System.Collections.Generic.Dictionary<string, object>, string, object>(static capacity => new global::System.Collections.Generic.Dictionary<string, object>(capacity), static (dictionary, key, value) => ((global::System.Collections.Generic.IDictionary<string, object>)dictionary).Add((string)key, value));
    }
}
