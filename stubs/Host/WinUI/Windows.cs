// Stands in for the Windows Runtime types 004 calls (Windows.Foundation, Windows.UI, Windows.System,
// Windows.Storage(.Pickers), Windows.ApplicationModel, WinRT.Interop). Only the called members. Headless there is
// no picker dialog: a picker answers the path typed as `file PATH` to the host before it opens (PickerFolders.Berikut).
namespace Windows.Foundation
{
    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>An asynchronous WinRT action; here it wraps a Task.</summary>
    public interface IAsyncAction
    {
        global::System.Threading.Tasks.Task AsTaskCore();
    }

    public interface IAsyncOperation<TResult>
    {
        global::System.Threading.Tasks.Task<TResult> AsTaskCore();
    }

    internal sealed class TaskAction(global::System.Threading.Tasks.Task task) : IAsyncAction
    {
        public global::System.Threading.Tasks.Task AsTaskCore() => task;
    }

    internal sealed class TaskOperation<T>(global::System.Threading.Tasks.Task<T> task) : IAsyncOperation<T>
    {
        public global::System.Threading.Tasks.Task<T> AsTaskCore() => task;
        public global::System.Runtime.CompilerServices.TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
    }
}

namespace System
{
    /// <summary>Stands in for System.WindowsRuntimeSystemExtensions: AsTask and await over WinRT async results.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static global::System.Threading.Tasks.Task AsTask(this global::Windows.Foundation.IAsyncAction action) => action.AsTaskCore();
        public static global::System.Threading.Tasks.Task<T> AsTask<T>(this global::Windows.Foundation.IAsyncOperation<T> op) => op.AsTaskCore();
        public static global::System.Runtime.CompilerServices.TaskAwaiter GetAwaiter(this global::Windows.Foundation.IAsyncAction action) => action.AsTaskCore().GetAwaiter();
        public static global::System.Runtime.CompilerServices.TaskAwaiter<T> GetAwaiter<T>(this global::Windows.Foundation.IAsyncOperation<T> op) => op.AsTaskCore().GetAwaiter();
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }
}

namespace Windows.UI.Text
{
    public struct FontWeight
    {
        public ushort Weight { get; set; }
    }
}

namespace Windows.System
{
    /// <summary>The virtual-key codes 004 compares against (values as Win32 VK_*).</summary>
    public enum VirtualKey
    {
        None = 0,
        Control = 17,
        Escape = 27,
        F = 70,
    }
}

namespace Windows.Storage
{
    /// <summary>A file picked through a picker: its name and full path.</summary>
    public sealed class StorageFile
    {
        internal StorageFile(string path) { Path = path; }
        public string Path { get; }
        public string Name => global::System.IO.Path.GetFileName(Path);
    }
}

namespace Windows.Storage.Pickers
{
    public enum PickerLocationId { DocumentsLibrary = 0 }

    /// <summary>
    /// Save picker, shown once InitializeWithWindow gave it an owner: it answers the path typed to the host, else
    /// its suggested name with the first extension in the user's documents folder.
    /// </summary>
    public sealed class FileSavePicker
    {
        public PickerLocationId SuggestedStartLocation { get; set; }
        public string SuggestedFileName { get; set; } = "";
        public string SettingsIdentifier { get; set; } = "";
        public global::System.Collections.Generic.IDictionary<string, global::System.Collections.Generic.IList<string>> FileTypeChoices { get; }
            = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IList<string>>();
        internal nint Owner;

        public Windows.Foundation.IAsyncOperation<StorageFile?> PickSaveFileAsync()
        {
            StorageFile? file = null;
            if (Owner != 0)
            {
                string ext = "";
                foreach (var pilihan in FileTypeChoices.Values)
                    if (pilihan.Count > 0) { ext = pilihan[0]; break; }
                file = new StorageFile(PickerFolders.Ambil() ?? global::System.IO.Path.Combine(PickerFolders.Documents, SuggestedFileName + ext));
            }
            return new Windows.Foundation.TaskOperation<StorageFile?>(global::System.Threading.Tasks.Task.FromResult(file));
        }
    }

    /// <summary>Open picker, shown once it has an owner: it answers the path typed to the host, else null (cancelled).</summary>
    public sealed class FileOpenPicker
    {
        public PickerLocationId SuggestedStartLocation { get; set; }
        public string SettingsIdentifier { get; set; } = "";
        public global::System.Collections.Generic.IList<string> FileTypeFilter { get; } = new global::System.Collections.Generic.List<string>();
        internal nint Owner;

        public Windows.Foundation.IAsyncOperation<StorageFile?> PickSingleFileAsync()
        {
            var jalur = Owner != 0 ? PickerFolders.Ambil() : null;
            return new Windows.Foundation.TaskOperation<StorageFile?>(global::System.Threading.Tasks.Task.FromResult(jalur is null ? null : new StorageFile(jalur)));
        }
    }

    internal static class PickerFolders
    {
        internal static string Documents => global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.MyDocuments);

        /// <summary>The path the user gave for the next picker (the host's `file PATH`).</summary>
        internal static string? Berikut;

        /// <summary>Takes the given path: one picker answers it.</summary>
        internal static string? Ambil() => global::System.Threading.Interlocked.Exchange(ref Berikut, null);
    }
}

namespace Windows.ApplicationModel
{
    /// <summary>The app package (004 only imports this namespace). Headless the app runs unpackaged from its output folder.</summary>
    public sealed class Package
    {
        public static Package Current { get; } = new();
        public string InstalledPath => global::System.AppContext.BaseDirectory;
    }
}

namespace WinRT.Interop
{
    /// <summary>HWND of a WinUI window.</summary>
    public static class WindowNative
    {
        public static nint GetWindowHandle(object target) => target is Microsoft.UI.Xaml.Window w ? w.Handle : 0;
    }

    /// <summary>Gives a picker its owner window handle.</summary>
    public static class InitializeWithWindow
    {
        public static void Initialize(object target, nint hwnd)
        {
            if (target is Windows.Storage.Pickers.FileSavePicker s) s.Owner = hwnd;
            else if (target is Windows.Storage.Pickers.FileOpenPicker o) o.Owner = hwnd;
        }
    }
}
