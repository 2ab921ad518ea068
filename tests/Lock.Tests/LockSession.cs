using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lock.Tests
{
	/// <summary>
	/// Runs the lock form as Program.Main does, on a thread of its own, and acts on it as a user.
	/// The copy stays unregistered: only the owner's name is set.
	/// </summary>
	sealed class LockSession : IDisposable
	{
		public LockForm Form;
		public readonly Thread UiThread;

		public LockSession()
		{
			using (RegistryKey owner = Registry.CurrentUser.CreateSubKey(@"ControlPanel\Owner"))
				owner.SetValue("Name", "Test Owner");
			UiThread = new Thread(() => { Form = new LockForm(); Application.Run(Form); });
			UiThread.Start();
			WaitUntil(() => Form != null && Form.IsHandleCreated);
		}

		public static void WaitUntil(Func<bool> condition)
		{
			for (int i = 0; i < 200 && !condition(); i++)
				Thread.Sleep(50);
			Assert.True(condition());
		}

		public T On<T>(Func<T> read)
		{
			return (T) Form.Invoke(read);
		}

		public T Field<T>(string name, object owner = null)
		{
			owner = owner ?? Form;
			object value = owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
			return (T) value;
		}

		/// <summary>The open, visible form (other than the lock form) that has a button with this text.</summary>
		public Form Dialog(string buttonText)
		{
			Form found = null;
			WaitUntil(() => (found = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f =>
				f != Form && f.Visible && Button(f, buttonText) != null))) != null);
			return found;
		}

		static Button Button(Control parent, string text)
		{
			return parent.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text);
		}

		/// <summary>Clicks without waiting, since a click may open a modal dialog.</summary>
		public void Click(Form dialog, string buttonText)
		{
			Form.BeginInvoke((MethodInvoker) (() => Button(dialog, buttonText).PerformClick()));
		}

		/// <summary>Answers the message box that has this button, and waits until it is gone.</summary>
		public string Answer(string buttonText)
		{
			Form box = Dialog(buttonText);
			string title = On(() => box.Text);
			Click(box, buttonText);
			WaitUntil(() => On(() => !box.Visible));
			return title;
		}

		/// <summary>Presses the key, drags it down by dy and releases it, through the key's own mouse events.</summary>
		public void Drag(int dy)
		{
			PictureBox up = Field<PictureBox>("keyImageUp"), down = Field<PictureBox>("keyImageDown");
			On(() =>
			{
				Mouse(up, "OnMouseDown", 30, 30);
				Mouse(down, "OnMouseMove", 30, 30 + dy);
				Mouse(down, "OnMouseUp", 30, 30 + dy);
				return 0;
			});
		}

		public static void Mouse(Control control, string handler, int x, int y)
		{
			typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
		}

		public void Broadcast(PowerEventType message, PowerState flags)
		{
			File.WriteAllText(Path.Combine(Path.GetTempPath(), "PowerEventWaitQueue"), (int) message + " " + (int) flags + "\n");
		}

		public void Dispose()
		{
			if (UiThread.IsAlive)
				Form.BeginInvoke((MethodInvoker) (() => typeof(LockForm).GetMethod("Die", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, null)));
			Assert.True(UiThread.Join(10000));
		}
	}
}
