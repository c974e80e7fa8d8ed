using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorraDex.Tests
{
    /// <summary>
    /// Runs NorraDex through its entry point in a fresh folder, with this test run's own
    /// registry (never /etc/mono/registry) and Console output captured.
    /// </summary>
    static class Run
    {
        public const string Key = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\AlmeZo\\ELREDOR";

        static readonly string Base = Path.Combine(Path.GetTempPath(), "norradex-tests-" + Guid.NewGuid());

        static Run()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Base, "registry"));
        }

        /// <summary>Empties the registry and makes a new folder ROOT/PCCSRV the current directory.</summary>
        public static string Fresh()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            string root = Path.Combine(Base, Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(root, "PCCSRV"));
            Directory.SetCurrentDirectory(Path.Combine(root, "PCCSRV"));
            return root;
        }

        public static void Set(string name, object value)
        {
            Registry.SetValue(Key, name, value);
        }

        public static object Get(string name)
        {
            return Registry.GetValue(Key, name, null);
        }

        public static string Main(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
