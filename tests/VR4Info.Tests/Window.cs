using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VR4Info;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VR4Info.Tests
{
    /// <summary>
    /// frmMain shown as Program shows it, with its controls found by name.
    /// </summary>
    public sealed class Window : System.IDisposable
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
