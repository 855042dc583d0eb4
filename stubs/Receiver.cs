// Stand-in for the VPN client that starts SamlAuthWB and receives its answer. It makes the named
// shared memory, runs SamlAuthWB.exe in this process (Mono keeps named memory maps inside one
// process) with --saml-auth-receiver=NAME added to the arguments, and when the process ends prints
// what SamlAuthWB wrote there. The exit code stays SamlAuthWB's.
using System;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;

static class Receiver
{
    static int Main(string[] args)
    {
        string name = "SamlAuthWB-" + Guid.NewGuid().ToString("N");
        var map = MemoryMappedFile.CreateNew(name, 1 << 20);
        AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
        {
            using (var view = map.CreateViewStream())
            {
                var bytes = new byte[view.Length];
                view.Read(bytes, 0, bytes.Length);
                int length = Array.IndexOf(bytes, (byte)0);
                Console.WriteLine(Encoding.UTF8.GetString(bytes, 0, length < 0 ? bytes.Length : length));
            }
        };
        var arguments = args.Skip(1).Concat(new[] { "--saml-auth-receiver=" + name }).ToArray();
        return AppDomain.CurrentDomain.ExecuteAssembly(args[0], arguments);
    }
}
