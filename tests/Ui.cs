using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ML2Mini.Tests
{
    // Under Mono a dialog's buttons give no DialogResult of their own: a timer started before the
    // call answers the dialog by clicking its button, after filling in the file name if one is given.
    static class Ui
    {
        // The text of the last message box answered.
        public static string Message;

        public static void Answer(string button, string fileName = null)
        {
            Timer timer = new Timer { Interval = 20 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    Button target = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button);
                    if (target == null)
                    {
                        continue;
                    }
                    timer.Stop();
                    if (fileName != null)
                    {
                        form.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                    }
                    Message = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
                    target.PerformClick();
                    return;
                }
            };
            timer.Start();
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        public static void Click(LinkLabel link)
        {
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        }

        public static object CallPrivate(object target, string method, params object[] arguments)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments);
        }
    }
}
