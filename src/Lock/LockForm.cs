/*
 * A full-screen, topmost lock window that stays up until the user drags a key image down to the
 * bottom edge. Load lays out the controls, starts a background thread that polls a Windows CE
 * power-notification queue, shows the form and checks registration. When a queued notification
 * carries the screen-off flag, the thread marshals back to the UI thread to show the form again.
 * Releasing the key at the bottom hides the form, or closes it when Keep protecting is unchecked.
 * Closing is refused unless allowClose is set, and closing signals the quit event that ends the
 * thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lock
{
	public class LockForm : System.Windows.Forms.Form
	{
		private const int WAIT_OBJECT_0 = 0;
		/// <summary>
		/// Function code passed to EventModify to signal m_hEvtQuit.
		/// </summary>
		private const int EVENT_SET                      = 3;		
		/// <summary>
		/// Pointer position inside the pressed control at mouse-down; keyMouseMove shifts the panel
		/// by the distance from it.
		/// </summary>
		private Point mouseMoveStart;
		/// <summary>
		/// The quit event, queue and notification handles are created in InitPowerListening and
		/// closed by the polling thread as it exits.
		/// </summary>
		private IntPtr m_hEvtQuit;
		private Thread m_th;
		private IntPtr m_hQueue;
		private IntPtr m_hPowerNotify;
		

		/// <summary>
		/// Read by LockForm_Closing; only Die sets it, so every other close request is cancelled.
		/// </summary>
		private bool allowClose;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label labelTop;
		private System.Windows.Forms.PictureBox keyImageUp;
		private System.Windows.Forms.CheckBox cbKeepLocking;
		private System.Windows.Forms.Panel keyPanel;
		private System.Windows.Forms.PictureBox keyImageDown;
		private System.Windows.Forms.PictureBox picBackground;
		private System.Windows.Forms.Button btnAbout;
		private System.Windows.Forms.Panel panelBottom;
		private System.Windows.Forms.Label labelUnregistered;

		public LockForm()
		{
			InitializeComponent();
			allowClose = false;			
		}

		private string SoftwareTitle()
		{
			return this.Text;
		}

		private void LockForm_Load(object sender, System.EventArgs e)
		{
			labelTop.Text = this.Text;			
			// The background fills the height above the bottom panel, and the unregistered label
			// sits just above that panel.
			picBackground.Height = this.Height - panelBottom.Height;
			labelUnregistered.Top = panelBottom.Top - labelUnregistered.Height;

			InitKeyPanel();
			InitPowerListening();
			ShowThyself();
			CheckRegistration();
		}

		private void LockForm_Closed(object sender, System.EventArgs e)
		{
			StopPowerListening();
		}

		private void LockForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!allowClose)
			{
				//Prevent the user from closing the window:
				e.Cancel=true;				
			}
		}

		//Initializes the sliding unlock key, in the external panel:
		private void InitKeyPanel()
		{
			//Need to resize the panel and the key according to the DPI ratio:			
			float ratio = this.Width / 480f;
			// With a 240-pixel-wide form the ratio is 0.5, so the 120x120 panel becomes 60x60; at
			// 480 it stays 120.
			keyPanel.Scale( new SizeF(ratio, ratio) );
			// Centring must follow scaling, because getKeyMiddleLeft uses the scaled panel width.
			keyPanel.Left = getKeyMiddleLeft();

			// Both images take the panel size, so the centring below gives them offset 0,0 and
			// swapping their visibility never moves the key.
			keyImageUp.Size = keyImageDown.Size = keyPanel.Size;
			keyImageUp.Top = (keyPanel.Height - keyImageUp.Height) / 2;
			keyImageUp.Left = (keyPanel.Width - keyImageUp.Width) / 2;
			keyImageDown.Location = keyImageUp.Location;

			ResetSlidingKey();

			//We want the key in front of everything (and the mouse events).
			keyPanel.BringToFront();
		}

		private void ShowThyself()
		{
			this.Activate();
			this.Show();			
			this.BringToFront();

			//dunno why, but Activate may not do the trick in some cases (HTC device with WM2003...)
			this.Focus();	

			//make it full screen:
			this.WindowState = FormWindowState.Maximized;
		}

		private void HideThyself()
		{

			// When Keep protecting is checked the form only hides and the polling thread keeps
			// running, so the next screen-off notification shows it again.
			if (UserSaysDie()) {
				Die();
			} else {
				this.Hide();
			}
		}

		private void Die()
		{	
			// Must be set before Close, or LockForm_Closing cancels it.
			allowClose = true;
			this.Close();
		}

		private bool UserSaysDie()
		{
			return !cbKeepLocking.Checked;
		}

		private void btnAbout_Click(object sender, System.EventArgs e)
		{
			EasyLock.AboutForm frm = new EasyLock.AboutForm(SoftwareTitle());
			this.Hide();
			frm.ShowDialog();
			// Registration is read again after the dialog returns, so any change shows before the
			// form reappears.
			DoRegistrationGUIToggles();
			this.Show();		
		}

		private void CheckRegistration()
		{
			if (!EasyLock.Registrar.IsRegistered())
			{				
				EasyLock.Registrar.ShowPleaseRegisterMessage(SoftwareTitle(), this);
				DoRegistrationGUIToggles();
			}
		}

		/// <summary>
		/// When unregistered, the checkbox is forced off and disabled, so releasing the key at the
		/// bottom closes the form instead of hiding it.
		/// </summary>
		private void DoRegistrationGUIToggles()
		{
			bool isRegistered = EasyLock.Registrar.IsRegistered();
			cbKeepLocking.Checked = isRegistered;			
			cbKeepLocking.Enabled = (isRegistered);			
			labelUnregistered.Visible = !isRegistered;
		}
		
		//Max coordinates for the sliding key panel:
		private int getKeyMaxTop() 
		{
			// Example: Height 320, panel 120, bottom panel 36 gives 164. setSliding compares Top
			// to this exactly, so the key has to be dragged until it is clamped there.
			return this.Height - keyPanel.Height - panelBottom.Height;
		}

		private int getKeyMinTop()
		{
			return labelTop.Height;
		}

			
		private int getKeyMaxLeft() 
		{
			return this.Width - keyPanel.Width;
		}

		private int getKeyMinLeft()
		{
			return 0;
		}

		private int getKeyMiddleLeft()
		{
			return (this.Width - keyPanel.Width) / 2;
		}
		

		/// <summary>
		/// true on press swaps in the pressed image and records the start point. false on release
		/// hides or closes the form when the key sits at the bottom limit, then returns the key to
		/// the top.
		/// </summary>
		private void setSliding(bool state, MouseEventArgs e)
		{
			keyImageDown.Visible = state;
			keyImageUp.Visible = !state;
			if (state) 
			{
				mouseMoveStart = new Point(e.X, e.Y);
			} 
			else 
			{	
				//The user let up the mouse button:
				if (keyPanel.Top == getKeyMaxTop()) {
					//It reached the bottom of the screen, obvious intent to 
					//close:
					HideThyself();
				}

				/*
				 * We must check whether we should reset for the time being
				 * so as the counter lock on pocket pc 2003 without 
				 * "keep protecting" thing work fine.
				 */
				ResetSlidingKey();
			}
		}

		private void ResetSlidingKey()
		{
			// After HideThyself has closed the form the panel can already be disposed, so the move
			// is skipped.
			if (!this.keyPanel.IsDisposed)
				SetKeyLocation(getKeyMinTop(), getKeyMiddleLeft());
		}
		
		private void keyMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			setSliding(true, e);
		}

		private void keyMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			setSliding(false, e);
		}

		private void keyMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// A mouse also moves over the key with no button down (a stylus does not): the key
			// only follows while it is held.
			if (!keyImageDown.Visible)
				return;

			// e is relative to the control under the pointer, which moves with the panel. Example:
			// Top 100, start Y 30, e.Y 50 gives 120, then clamped between labelTop.Height and
			// getKeyMaxTop().
			int newPosTop = Math.Min(keyPanel.Top + e.Y - mouseMoveStart.Y, getKeyMaxTop());
			newPosTop = Math.Max(newPosTop, getKeyMinTop());
		
			int newPosLeft = Math.Min(keyPanel.Left + e.X - mouseMoveStart.X, getKeyMaxLeft());
			newPosLeft = Math.Max(newPosLeft, getKeyMinLeft());

			SetKeyLocation(newPosTop, newPosLeft);
		}

		private void SetKeyLocation(int keyPanelTop, int keyPanelLeft) 
		{
			keyPanel.Top = keyPanelTop;
			keyPanel.Left = keyPanelLeft;			
		}



		//Handles power state changes, in order to lock again when the device wakes up:
		private void OnDevicePowerOn(object sender, System.EventArgs e)
		{			
			ShowThyself();
		}

		[DllImport("coredll")]
		private static extern IntPtr CreateMsgQueue(string Name, MSGQUEUEOPTIONS Options);
		[DllImport("coredll")]
		private static extern bool ReadMsgQueue(IntPtr hMsgQ , byte[] lpBuffer , int cbBufferSize , out int lpNumberOfBytesRead , int dwTimeout , out int pdwFlags );
		[DllImport("coredll")]
		private static extern IntPtr CreateEvent( int dwReserved1 ,bool bManualReset ,bool bInitialState ,string Name);
		[DllImport("coredll")]
		private static extern bool EventModify( IntPtr hEvent ,int func);
		[DllImport("coredll")]
		private static extern bool CloseHandle( IntPtr h );
		[DllImport("coredll")]
		private static extern IntPtr RequestPowerNotifications( IntPtr hMsgQ , PowerEventType Flags );
		[DllImport("coredll")]
		private static extern bool StopPowerNotifications( IntPtr h );
		[DllImport("coredll")]
		private static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
		
		/// <summary>
		/// Errors from EventModify are swallowed. The thread itself closes the queue and the event
		/// once it sees the signal.
		/// </summary>
		private void StopPowerListening()
		{
			try
			{
			// Signal the quit event . 
			// The polling thread, which uses the queue, closes it on its way out.
			EventModify( m_hEvtQuit , EVENT_SET );
			}
			catch {} //Fail silently in case it's already disposed...
		}

		/// <summary>
		/// The quit event is manual-reset and starts unsignalled, so once set it stays set for the
		/// loop's zero-timeout check.
		/// </summary>
		private void InitPowerListening()
		{
			// Creates the not signaled quit event .
			m_hEvtQuit = CreateEvent( 0 , true , false , null );

            try
            {
                // Creates a queue to receive power notifications .
                MSGQUEUEOPTIONS Options = new MSGQUEUEOPTIONS();
                Options.bReadAccess = 1;
                m_hQueue = CreateMsgQueue("PowerEventWaitQueue", Options);
                // Transitions, resumes and power status changes are all posted to the queue; the
                // thread filters them.
                m_hPowerNotify = RequestPowerNotifications(m_hQueue, PowerEventType.PBT_TRANSITION | PowerEventType.PBT_RESUME | PowerEventType.PBT_POWERSTATUSCHANGE);

                // Launches the polling thread .
                m_th = new Thread(new ThreadStart(this.WaitThreadProc));
                m_th.Start();
            }
            catch (MissingMethodException)
            {
                MessageBox.Show("This application uses API not available on current platform. Supported platforms are Windows CE.NET 4.1 devices, such as Windows Mobile 2003", "Error");
                this.Close();
            }
		}
		
		/// <summary>
		/// Each pass checks the quit event without waiting, then waits up to 100 ms on the queue,
		/// so a quit is noticed within about that time.
		/// </summary>
		private void WaitThreadProc()
		{
			// Polling until the quit event gets signaled .
			while ( WaitForSingleObject( m_hEvtQuit , 0 ) != WAIT_OBJECT_0 )
			{
				if ( WaitForSingleObject( m_hQueue , 100 ) == WAIT_OBJECT_0 )
				{
					POWER_BROADCAST Info = new POWER_BROADCAST( 1024 );
					int nBytesRead , dwFlags;
					// The queue was just signalled, so the read uses a zero timeout and fills at
					// most Info.Data.Length bytes.
					ReadMsgQueue( m_hQueue , Info.Data , Info.Data.Length , out nBytesRead , 0 , out dwFlags );

					// Only messages whose flags include screen-off lead to showing the form; the
					// switch below selects no different action.
					bool isScreenOff = ((Info.Flags & PowerState.POWER_STATE_SCREEN_OFF ) == PowerState.POWER_STATE_SCREEN_OFF);

					if (isScreenOff) {

					switch(Info.Message)
					{
					case PowerEventType.PBT_TRANSITION:
						break;
					case PowerEventType.PBT_RESUME:
						break;
					case ( PowerEventType.PBT_TRANSITION | PowerEventType.PBT_RESUME ):
						break;
					case PowerEventType.PBT_POWERSTATUSCHANGE:
						break;
					}

					// Invoke runs OnDevicePowerOn on the UI thread and blocks this thread until it
					// returns.
					Invoke(new EventHandler(this.OnDevicePowerOn));
					}
				}
			}

			// Dumps the resorces .
			StopPowerNotifications( m_hPowerNotify );
			// Notifications are stopped before the queue they post to is closed.
			CloseHandle( m_hQueue );
			CloseHandle( m_hEvtQuit );
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// All three key controls route mouse events to the same handlers, so a drag works
		/// whichever of them is under the pointer.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LockForm));
			this.labelTop = new System.Windows.Forms.Label();
			this.keyImageUp = new System.Windows.Forms.PictureBox();
			this.cbKeepLocking = new System.Windows.Forms.CheckBox();
			this.keyPanel = new System.Windows.Forms.Panel();
			this.keyImageDown = new System.Windows.Forms.PictureBox();
			this.picBackground = new System.Windows.Forms.PictureBox();
			this.btnAbout = new System.Windows.Forms.Button();
			this.panelBottom = new System.Windows.Forms.Panel();
			this.labelUnregistered = new System.Windows.Forms.Label();
			this.keyPanel.SuspendLayout();
			this.panelBottom.SuspendLayout();
			this.SuspendLayout();
			// 
			// labelTop
			// 
			this.labelTop.BackColor = System.Drawing.Color.Transparent;
			this.labelTop.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.labelTop.ForeColor = System.Drawing.Color.Navy;
			this.labelTop.Location = new System.Drawing.Point(50, 0);
			this.labelTop.Name = "labelTop";
			this.labelTop.Size = new System.Drawing.Size(148, 33);
			this.labelTop.Text = "2Easy Lock";
			this.labelTop.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// keyImageUp
			// 
			this.keyImageUp.BackColor = System.Drawing.Color.Transparent;
			this.keyImageUp.Image = ((System.Drawing.Image)(resources.GetObject("keyImageUp.Image")));
			this.keyImageUp.Location = new System.Drawing.Point(0, 0);
			this.keyImageUp.Name = "keyImageUp";
			this.keyImageUp.Size = new System.Drawing.Size(120, 120);
			this.keyImageUp.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.keyImageUp.MouseMove += new System.Windows.Forms.MouseEventHandler(this.keyMouseMove);
			this.keyImageUp.MouseDown += new System.Windows.Forms.MouseEventHandler(this.keyMouseDown);
			this.keyImageUp.MouseUp += new System.Windows.Forms.MouseEventHandler(this.keyMouseUp);
			// 
			// cbKeepLocking
			// 
			this.cbKeepLocking.BackColor = System.Drawing.Color.LightSkyBlue;
			this.cbKeepLocking.Checked = true;
			this.cbKeepLocking.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbKeepLocking.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular);
			this.cbKeepLocking.ForeColor = System.Drawing.Color.Navy;
			this.cbKeepLocking.Location = new System.Drawing.Point(3, 3);
			this.cbKeepLocking.Name = "cbKeepLocking";
			this.cbKeepLocking.Size = new System.Drawing.Size(144, 34);
			this.cbKeepLocking.TabIndex = 10;
			this.cbKeepLocking.Text = "Keep protecting";
			// 
			// keyPanel
			// 
			this.keyPanel.BackColor = System.Drawing.Color.Transparent;
			this.keyPanel.Controls.Add(this.keyImageDown);
			this.keyPanel.Controls.Add(this.keyImageUp);
			this.keyPanel.Location = new System.Drawing.Point(50, 36);
			this.keyPanel.Name = "keyPanel";
			this.keyPanel.Size = new System.Drawing.Size(120, 120);
			this.keyPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.keyMouseMove);
			this.keyPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.keyMouseDown);
			this.keyPanel.MouseUp += new System.Windows.Forms.MouseEventHandler(this.keyMouseUp);
			// 
			// keyImageDown
			// 
			this.keyImageDown.BackColor = System.Drawing.Color.Transparent;
			this.keyImageDown.Image = ((System.Drawing.Image)(resources.GetObject("keyImageDown.Image")));
			this.keyImageDown.Location = new System.Drawing.Point(0, 0);
			this.keyImageDown.Name = "keyImageDown";
			this.keyImageDown.Size = new System.Drawing.Size(120, 120);
			this.keyImageDown.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.keyImageDown.Visible = false;
			this.keyImageDown.MouseMove += new System.Windows.Forms.MouseEventHandler(this.keyMouseMove);
			this.keyImageDown.MouseDown += new System.Windows.Forms.MouseEventHandler(this.keyMouseDown);
			this.keyImageDown.MouseUp += new System.Windows.Forms.MouseEventHandler(this.keyMouseUp);
			// 
			// picBackground
			// 
			this.picBackground.Image = ((System.Drawing.Image)(resources.GetObject("picBackground.Image")));
			this.picBackground.Location = new System.Drawing.Point(0, 0);
			this.picBackground.Name = "picBackground";
			this.picBackground.Size = new System.Drawing.Size(240, 281);
			this.picBackground.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			// 
			// btnAbout
			// 
			this.btnAbout.ForeColor = System.Drawing.Color.Navy;
			this.btnAbout.Location = new System.Drawing.Point(153, 3);
			this.btnAbout.Name = "btnAbout";
			this.btnAbout.Size = new System.Drawing.Size(84, 30);
			this.btnAbout.TabIndex = 12;
			this.btnAbout.Text = "About";
			this.btnAbout.Click += new System.EventHandler(this.btnAbout_Click);
			// 
			// panelBottom
			// 
			this.panelBottom.BackColor = System.Drawing.Color.LightSkyBlue;
			this.panelBottom.Controls.Add(this.cbKeepLocking);
			this.panelBottom.Controls.Add(this.btnAbout);
			this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelBottom.Location = new System.Drawing.Point(0, 284);
			this.panelBottom.Name = "panelBottom";
			this.panelBottom.Size = new System.Drawing.Size(240, 36);
			// 
			// labelUnregistered
			// 
			this.labelUnregistered.BackColor = System.Drawing.Color.LightSkyBlue;
			this.labelUnregistered.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Italic);
			this.labelUnregistered.ForeColor = System.Drawing.Color.Navy;
			this.labelUnregistered.Location = new System.Drawing.Point(50, 257);
			this.labelUnregistered.Name = "labelUnregistered";
			this.labelUnregistered.Size = new System.Drawing.Size(128, 24);
			this.labelUnregistered.Text = "Unregistered";
			this.labelUnregistered.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.labelUnregistered.Visible = false;
			// 
			// LockForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 320);
			this.Controls.Add(this.labelUnregistered);
			this.Controls.Add(this.panelBottom);
			this.Controls.Add(this.labelTop);
			this.Controls.Add(this.keyPanel);
			this.Controls.Add(this.picBackground);
			this.ForeColor = System.Drawing.Color.Navy;
			// No frame, as on the device: the layout reads Width and Height as the client area's.
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.Location = new System.Drawing.Point(0, 0);
			this.MinimizeBox = false;
			this.Name = "LockForm";
			this.Text = "2Easy Lock";
			this.TopMost = true;
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.Load += new System.EventHandler(this.LockForm_Load);
			this.Closed += new System.EventHandler(this.LockForm_Closed);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.LockForm_Closing);
			this.keyPanel.ResumeLayout(false);
			this.panelBottom.ResumeLayout(false);
			this.ResumeLayout(false);
		}

	} //End of class LockForm
}
