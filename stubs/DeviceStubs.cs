// Stand-ins for the device services a MAUI platform hands the app: the launcher and browser
// (they record what they were asked to open, and may hand it to a test's callback as a browser
// would follow it), the share sheet (records each request), the clipboard (in memory) and the
// media picker (answers with the file a test put ready; none means the user cancelled).
// Installed by PlatformStubs.Install. Not part of the app.
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace PrivaVio.Stubs;

public sealed class StubLauncher : ILauncher, IBrowser
{
    public ConcurrentQueue<string> Opened { get; } = new();
    /// <summary>Called with each address opened, as the browser following it (on its own).</summary>
    public Func<Uri, Task>? OnOpen { get; set; }

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri)
    {
        Opened.Enqueue(uri.ToString());
        if (OnOpen is { } open) _ = Task.Run(() => open(uri));
        return Task.FromResult(true);
    }
    public Task<bool> OpenAsync(OpenFileRequest request) { Opened.Enqueue(request.File!.FullPath); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => OpenAsync(uri);
}

public sealed class StubShare : IShare
{
    /// <summary>Each shared text or link, or the path of each shared file.</summary>
    public ConcurrentQueue<string> Shared { get; } = new();
    public Task RequestAsync(ShareTextRequest request) { Shared.Enqueue(request.Text ?? request.Uri ?? ""); return Task.CompletedTask; }
    public Task RequestAsync(ShareFileRequest request) { Shared.Enqueue(request.File!.FullPath); return Task.CompletedTask; }
    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        foreach (var file in request.Files ?? []) Shared.Enqueue(file.FullPath);
        return Task.CompletedTask;
    }
}

public sealed class StubClipboard : IClipboard
{
    string? _text;
    public bool HasText => _text is not null;
    public Task SetTextAsync(string? text) { _text = text; ClipboardContentChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
    public Task<string?> GetTextAsync() => Task.FromResult(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
}

public sealed class StubMediaPicker : IMediaPicker
{
    /// <summary>The photo the next pick answers with (then cleared); null is a cancelled pick.</summary>
    public string? NextPhoto { get; set; }
    public bool IsCaptureSupported => false;
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null)
    {
        var path = NextPhoto;
        NextPhoto = null;
        return Task.FromResult(path is null ? null : ReadableFile.Create(path));
    }
    public async Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) =>
        await PickPhotoAsync(options) is { } photo ? [photo] : [];
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
}

/// <summary>
/// A picked file the app can open: FileResult reads through its platform part, which plain
/// net10.0 lacks, so this type supplies that part (opening the file on disk), as a platform does.
/// </summary>
public static class ReadableFile
{
    static readonly Type Type = Build();
    public static FileResult Create(string path) => (FileResult)Activator.CreateInstance(Type, path)!;
    public static Task<Stream> Open(string path) => Task.FromResult<Stream>(File.OpenRead(path));

    static Type Build()
    {
        var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("ReadableFiles"), AssemblyBuilderAccess.Run);
        asm.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor([typeof(string)])!,
            [typeof(FileResult).Assembly.GetName().Name!]));
        var type = asm.DefineDynamicModule("ReadableFiles")
            .DefineType("ReadableFile", TypeAttributes.Public | TypeAttributes.Sealed, typeof(FileResult));
        var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string)]);
        var il = ctor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor([typeof(string)])!);
        il.Emit(OpCodes.Ret);
        var open = type.DefineMethod("PlatformOpenReadAsync",
            MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(Task<Stream>), Type.EmptyTypes);
        il = open.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath))!.GetMethod!);
        il.Emit(OpCodes.Call, typeof(ReadableFile).GetMethod(nameof(Open))!);
        il.Emit(OpCodes.Ret);
        type.DefineMethodOverride(open, typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!);
        return type.CreateType();
    }
}
