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

        public void Dispose()
        {
            Form.Dispose();
        }
    }
}
