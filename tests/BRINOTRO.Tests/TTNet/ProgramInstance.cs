using System.Reflection;
using System.Runtime.Loader;

namespace BRINOTRO.Tests.TTNet;

/// <summary>
/// Another instance of the program inside this process: the tray assembly and these tests loaded once more
/// in their own load context, so its singletons (facade, config store, registry, cohort...) are its own.
/// The tests' module initializer runs again there and gives the instance its own config and temp folders; they are
/// the process's folders while the instance runs a step (tests run one at a time).
/// </summary>
public sealed class ProgramInstance : AssemblyLoadContext
{
    private static readonly string[] FolderVars = { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "TMPDIR" };
    private readonly Assembly _tests;
    private string?[]? _folders;

    public ProgramInstance() => _tests = LoadFromAssemblyPath(typeof(ProgramInstance).Assembly.Location);

    protected override Assembly? Load(AssemblyName name) => name.Name == "BRINOTRO.TrayTool"
        ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
        : null;

    /// <summary>Runs <paramref name="step"/> (a static method or lambda of these tests) in this instance.</summary>
    public async Task<T> RunAsync<TArg, T>(Func<TArg, Task<T>> step, TArg arg)
    {
        var own = FolderVars.Select(Environment.GetEnvironmentVariable).ToArray();
        if (_folders != null) SetFolders(_folders);
        try
        {
            var m = (MethodInfo)_tests.ManifestModule.ResolveMethod(step.Method.MetadataToken)!;
            var target = m.IsStatic ? null : m.DeclaringType!.GetField("<>9")!.GetValue(null); // a lambda's closure singleton
            return await (Task<T>)m.Invoke(target, new object?[] { arg })!;
        }
        finally
        {
            _folders ??= FolderVars.Select(Environment.GetEnvironmentVariable).ToArray();
            SetFolders(own);
        }
    }

    private static void SetFolders(string?[] values)
    {
        for (int i = 0; i < FolderVars.Length; i++) Environment.SetEnvironmentVariable(FolderVars[i], values[i]);
    }
}
