/*
 * Builds the about dialog and fills it from the title passed in and from Registrar's current
 * state. ShowRegistrationState runs once at construction and again after the registration dialog
 * call returns.
 */
namespace EasyLock
{
	/// <summary>
	/// Shows the software title and whether this copy is registered; an unregistered copy can
	/// open the registration dialog from here.
	/// </summary>
	public class AboutForm : System.Windows.Forms.Form
	{
		private string softwareTitle;

		private System.Windows.Forms.Label labelTitle;
		private System.Windows.Forms.Label labelRegistration;
		private System.Windows.Forms.Button btnRegister;
		private System.Windows.Forms.Button btnOK;

		public AboutForm(string softwareTitle)
		{
			this.softwareTitle = softwareTitle;
			InitializeComponent();
			// InitializeComponent must run first, because labelTitle is created there.
			this.Text = labelTitle.Text = softwareTitle;
			ShowRegistrationState();
		}

		private void ShowRegistrationState()
		{
			bool isRegistered = Registrar.IsRegistered();
			labelRegistration.Text = isRegistered ? "This copy is registered." : "This copy is unregistered.";
			btnRegister.Visible = !isRegistered;
		}

		private void btnRegister_Click(object sender, System.EventArgs e)
		{
			Registrar.ShowRegistrationDialog(softwareTitle, this);
			// Reading the state again hides the Register button once registration has succeeded.
			ShowRegistrationState();
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void InitializeComponent()
		{
			this.labelTitle = new System.Windows.Forms.Label();
			this.labelRegistration = new System.Windows.Forms.Label();
			this.btnRegister = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelTitle
			// 
			this.labelTitle.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.labelTitle.ForeColor = System.Drawing.Color.Navy;
			this.labelTitle.Location = new System.Drawing.Point(0, 8);
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Size = new System.Drawing.Size(240, 24);
			this.labelTitle.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelRegistration
			// 
			this.labelRegistration.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Italic);
			this.labelRegistration.ForeColor = System.Drawing.Color.Navy;
			this.labelRegistration.Location = new System.Drawing.Point(0, 48);
			this.labelRegistration.Name = "labelRegistration";
			this.labelRegistration.Size = new System.Drawing.Size(240, 20);
			this.labelRegistration.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// btnRegister
			// 
			this.btnRegister.ForeColor = System.Drawing.Color.Navy;
			this.btnRegister.Location = new System.Drawing.Point(8, 88);
			this.btnRegister.Name = "btnRegister";
			this.btnRegister.Size = new System.Drawing.Size(108, 30);
			this.btnRegister.TabIndex = 1;
			this.btnRegister.Text = "Register";
			this.btnRegister.Click += new System.EventHandler(this.btnRegister_Click);
			// 
			// btnOK
			// 
			this.btnOK.ForeColor = System.Drawing.Color.Navy;
			this.btnOK.Location = new System.Drawing.Point(124, 88);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(108, 30);
			this.btnOK.TabIndex = 2;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// AboutForm
			// 
			this.BackColor = System.Drawing.Color.LightSkyBlue;
			this.ClientSize = new System.Drawing.Size(240, 320);
			this.Controls.Add(this.labelTitle);
			this.Controls.Add(this.labelRegistration);
			this.Controls.Add(this.btnRegister);
			this.Controls.Add(this.btnOK);
			this.ForeColor = System.Drawing.Color.Navy;
			this.MinimizeBox = false;
			this.Name = "AboutForm";
			this.ResumeLayout(false);
		}
	}
}
