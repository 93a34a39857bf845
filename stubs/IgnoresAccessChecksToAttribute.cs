// Part of the stand-ins (stubs/): the runtime's access-check opt-out, which lets ReadableFile
// supply FileResult's platform part. Not part of the app.
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
{
    public string AssemblyName { get; } = assemblyName;
}
