/*
 * Drives the lock form through LockSession as a user would, with the copy left unregistered. Each
 * test first answers the reminder box: No keeps the lock form up, and Yes opens registration and
 * hides the lock form. AssertUnregisteredToggles checks the settled state that each test reaches:
 * the form is visible, the keep-locking box is cleared and disabled, and the unregistered label is
 * shown.
 */
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Lock.Tests
{
	public class LockFormTests
	{
		/// <summary>
		/// Polls through WaitUntil, which tries 200 times 50 ms apart, about ten seconds, and reads
		/// the controls on the UI thread.
		/// </summary>
		static void AssertUnregisteredToggles(LockSession s)
		{
			CheckBox keep = s.Field<CheckBox>("cbKeepLocking");
			Label unregistered = s.Field<Label>("labelUnregistered");
			LockSession.WaitUntil(() => s.On(() => s.Form.Visible && !keep.Checked && !keep.Enabled && unregistered.Visible));
		}

		[Fact]
		public void StartShowsLockScreenAndReminder_AnsweredNoLocksKeepProtectingOff()
		{
			using (LockSession s = new LockSession())
			{
				Assert.Equal("2Easy Lock", s.Answer("No"));
				Assert.Equal("2Easy Lock", s.On(() => s.Form.Text));
				Assert.Equal("2Easy Lock", s.On(() => s.Field<Label>("labelTop").Text));
				Panel key = s.Field<Panel>("keyPanel");
				// The key sits directly below the top label and is centred across the form. For
				// example, a form 240 wide with a key 100 wide gives Left = 70.
				Assert.Equal(s.On(() => s.Field<Label>("labelTop").Height), s.On(() => key.Top));
				Assert.Equal(s.On(() => (s.Form.Width - key.Width) / 2), s.On(() => key.Left));
				AssertUnregisteredToggles(s);
			}
		}

		[Fact]
		public void SlideToBottom_WithKeepProtectingOff_ClosesFormAndStopsListening()
		{
			using (LockSession s = new LockSession())
			{
				s.Answer("No");
				AssertUnregisteredToggles(s);
				Thread listener = s.Field<Thread>("m_th");
				// A 1000 pixel drag goes past the bottom. With keep-locking off, the UI thread's
				// message loop must end and the m_th listener must stop as well.
				s.Drag(1000);
				Assert.True(s.UiThread.Join(10000));
				Assert.True(listener.Join(2000));
			}
		}

		[Fact]
		public void LockFormStaysUntilUnlocked()
		{
			using (LockSession s = new LockSession())
			{
				s.Answer("No");
				AssertUnregisteredToggles(s);
				Panel key = s.Field<Panel>("keyPanel");
				System.Drawing.Point home = s.On(() => key.Location);

				// A move with no press (a mouse passing over) leaves the key in place.
				s.On(() => { LockSession.Mouse(s.Field<PictureBox>("keyImageUp"), "OnMouseMove", 50, 50); return 0; });
				Assert.Equal(home, s.On(() => key.Location));

				// A 40 pixel drag is too short to unlock, so the key must end at its home
				// position.
				s.Drag(40);
				Assert.Equal(home, s.On(() => key.Location));

				// A direct Close is refused, so the form stays visible and undisposed.
				s.On(() => { s.Form.Close(); return 0; });
				Assert.True(s.On(() => s.Form.Visible && !s.Form.IsDisposed));
			}
		}

		[Fact]
		public void ReminderYesOpensRegistration_WrongAndEmptyCodesRefused_CancelReturns()
		{
			using (LockSession s = new LockSession())
			{
				s.Answer("Yes");
				Form registration = s.Dialog("Register");
				Assert.False(s.On(() => s.Form.Visible));
				TextBox code = s.Field<TextBox>("tbCode", registration);
				foreach (string wrong in new[] { "12345", "" })
				{
					s.On(() => code.Text = wrong);
					s.Click(registration, "Register");
					s.Answer("OK");
					Assert.True(s.On(() => registration.Visible));
				}
				// Neither refused code may be stored in the registry.
				Assert.False(EasyLock.Registrar.IsRegistered());
				using (RegistryKey stored = Registry.LocalMachine.OpenSubKey(@"Software\bridaVik\solneBex"))
					Assert.Null(stored == null ? null : stored.GetValue("RegistrationCode"));

				s.Click(registration, "Cancel");
				AssertUnregisteredToggles(s);
			}
		}

		[Fact]
		public void AboutShowsUnregistered_RegisterOpensRegistration_OkReturnsToLockForm()
		{
			using (LockSession s = new LockSession())
			{
				s.Answer("No");
				// Posted without waiting, as LockSession.Click does, because this click opens the
				// about dialog.
				s.Form.BeginInvoke((MethodInvoker) (() => s.Field<Button>("btnAbout").PerformClick()));
				Form about = s.Dialog("OK");
				Assert.False(s.On(() => s.Form.Visible));
				Assert.Equal("2Easy Lock", s.On(() => s.Field<Label>("labelTitle", about).Text));
				Assert.Contains("unregistered", s.On(() => s.Field<Label>("labelRegistration", about).Text));

				s.Click(about, "Register");
				// Register opens the registration form. Cancelling it returns to the about form,
				// whose OK then returns to the lock form.
				s.Click(s.Dialog("Cancel"), "Cancel");
				s.Click(s.Dialog("OK"), "OK");
				AssertUnregisteredToggles(s);
			}
		}

		[Fact]
		public void ScreenOffBroadcast_ShowsHiddenLockForm_OtherBroadcastDoesNot()
		{
			using (LockSession s = new LockSession())
			{
				s.Answer("No");
				AssertUnregisteredToggles(s);
				s.On(() => { s.Form.Hide(); return 0; });

				// A status change with no flags must leave the hidden form hidden. The sleep gives
				// the listener time to read it.
				s.Broadcast(PowerEventType.PBT_POWERSTATUSCHANGE, 0);
				Thread.Sleep(500);
				Assert.False(s.On(() => s.Form.Visible));

				// A transition that carries the screen-off flag must show the form again.
				s.Broadcast(PowerEventType.PBT_TRANSITION, PowerState.POWER_STATE_SCREEN_OFF);
				LockSession.WaitUntil(() => s.On(() => s.Form.Visible));
			}
		}
	}
}
