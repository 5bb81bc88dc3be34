// Start of the outside-servers stand-in (see PelayanPengganti.cs).
// dotnet run --project stubs/Server -- [--alamat http://127.0.0.1:5080] [--konten DIR]
// Test mode (/uji/) is only for a test's own in-process start (PelayanPengganti.MulaiAsync(uji: true)), never a run.
using Valrorio.Stubs.Server;

string alamat = "http://127.0.0.1:5080", konten = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--alamat" && i + 1 < args.Length) alamat = args[++i];
    else if (args[i] == "--konten" && i + 1 < args.Length) konten = args[++i];
    else { Console.Error.WriteLine("pilihan tak dikenal: " + args[i]); return 2; }
}
await using var pelayan = await PelayanPengganti.MulaiAsync(alamat, konten, false, Console.WriteLine);
Console.WriteLine("VALRORIO_SERVER=" + pelayan.Alamat);
Console.WriteLine("konten: " + pelayan.FolderKonten);
var selesai = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; selesai.TrySetResult(); };
// The web host takes SIGTERM for itself (it only stops listening): the program ends on it too.
using var henti = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, _ => selesai.TrySetResult());
AppDomain.CurrentDomain.ProcessExit += (_, _) => selesai.TrySetResult();
await selesai.Task;
return 0;
