using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using VR4Info;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VR4Info.Tests
{
    /// <summary>
    /// frmMain shown as Program shows it, with its controls found by name.
    /// </summary>
    public sealed class Window : IDisposable
    {
        public readonly frmMain Form = new frmMain();

        public Window()
        {
            Form.Show();
        }

        public T Find<T>(string name) where T : Control
        {
            return (T)typeof(frmMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public string Log
        {
            get { return Find<TextBox>("txtLog").Text; }
        }

        /// <summary>
        /// The answers the log shows, in the order they came.
        /// </summary>
        public string[] Responses
        {
            get { return Log.Split('\n').Where(l => l.Contains("response: ")).Select(l => l.Substring(l.IndexOf("response: ") + 10).Trim()).ToArray(); }
        }

        public void Press(string button, string unit, bool ftdi)
        {
            Find<ComboBox>("cboAddress").SelectedItem = unit;
            Find<RadioButton>(ftdi ? "optFTDI" : "optOpenport").Checked = true;
            Find<Button>(button).PerformClick();
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }

    /// <summary>
    /// Points the stand-ins at a car: stubs/vehicle.txt, or a file of the lines given.
    /// </summary>
    public static class StandIns
    {
        public static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
        private const string Devices = @"SOFTWARE\PassThruSupport.04.04";

        /// <summary>
        /// Mono reads MONO_REGISTRY_PATH once, so the tests get a copy of stubs/registry that
        /// NoDevice may change.
        /// </summary>
        static StandIns()
        {
            string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "registry"), "*", SearchOption.AllDirectories))
            {
                string copy = registry + file.Substring(Stubs.Length + "registry".Length + 1);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        /// <summary>
        /// Takes the stand-in device out of the registry until disposed.
        /// </summary>
        public static IDisposable NoDevice()
        {
            RegistryKey devices = Registry.LocalMachine.OpenSubKey(Devices, true);
            string name = devices.GetSubKeyNames()[0];
            object library = devices.OpenSubKey(name).GetValue("FunctionLibrary");
            devices.DeleteSubKeyTree(name);
            return new Restore(() => devices.CreateSubKey(name).SetValue("FunctionLibrary", library));
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _restore;
            public Restore(Action restore) { _restore = restore; }
            public void Dispose() { _restore(); }
        }

        public static void UseCar(params string[] lines)
        {
            string file = Path.Combine(Stubs, "vehicle.txt");
            if (lines.Length > 0)
            {
                file = Path.GetTempFileName();
                File.WriteAllLines(file, lines);
            }
            Environment.SetEnvironmentVariable("VEHICLE", file);
        }

        private static string FindStubs(string folder)
        {
            return Directory.Exists(Path.Combine(folder, "stubs")) ? Path.Combine(folder, "stubs") : FindStubs(Path.GetDirectoryName(folder.TrimEnd('/')));
        }
    }
}
