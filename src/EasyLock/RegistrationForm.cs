/*
 * Takes a registration code in a text box and passes it unchanged to Registrar.Register when
 * Register is clicked. On success a thank-you box naming the title appears and the form closes. On
 * failure an exclamation box appears and the form stays open, so the user can try again or cancel.
 * Cancel closes the form without calling Registrar.
 */
using System.Windows.Forms;

namespace EasyLock
{
	/// <summary>
	/// Asks for the registration code and hands it to Registrar.Register.
	/// </summary>
	public class RegistrationForm : System.Windows.Forms.Form
	{
		private string softwareTitle;

		private System.Windows.Forms.Label labelTitle;
		private System.Windows.Forms.Label labelCode;
		private System.Windows.Forms.TextBox tbCode;
		private System.Windows.Forms.Button btnRegister;
		private System.Windows.Forms.Button btnCancel;

		public RegistrationForm(string softwareTitle)
		{
			this.softwareTitle = softwareTitle;
			InitializeComponent();
			this.Text = labelTitle.Text = softwareTitle;
		}

		private void btnRegister_Click(object sender, System.EventArgs e)
		{
			if (Registrar.Register(tbCode.Text))
			{
				MessageBox.Show("Thank you: your copy of " + softwareTitle + " is now registered.", softwareTitle);
				this.Close();
			}
			else
			{
				// The dialog stays open for another try.
				MessageBox.Show("This registration code is not valid.", softwareTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
			}
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void InitializeComponent()
		{
			this.labelTitle = new System.Windows.Forms.Label();
			this.labelCode = new System.Windows.Forms.Label();
			this.tbCode = new System.Windows.Forms.TextBox();
			this.btnRegister = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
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
			// labelCode
			// 
			this.labelCode.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
			this.labelCode.ForeColor = System.Drawing.Color.Navy;
			this.labelCode.Location = new System.Drawing.Point(8, 48);
			this.labelCode.Name = "labelCode";
			this.labelCode.Size = new System.Drawing.Size(224, 20);
			this.labelCode.Text = "Registration code:";
			// 
			// tbCode
			// 
			this.tbCode.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Regular);
			this.tbCode.Location = new System.Drawing.Point(8, 72);
			this.tbCode.Name = "tbCode";
			this.tbCode.Size = new System.Drawing.Size(224, 24);
			this.tbCode.TabIndex = 1;
			// 
			// btnRegister
			// 
			this.btnRegister.ForeColor = System.Drawing.Color.Navy;
			this.btnRegister.Location = new System.Drawing.Point(8, 112);
			this.btnRegister.Name = "btnRegister";
			this.btnRegister.Size = new System.Drawing.Size(108, 30);
			this.btnRegister.TabIndex = 2;
			this.btnRegister.Text = "Register";
			this.btnRegister.Click += new System.EventHandler(this.btnRegister_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.ForeColor = System.Drawing.Color.Navy;
			this.btnCancel.Location = new System.Drawing.Point(124, 112);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(108, 30);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// RegistrationForm
			// 
			this.BackColor = System.Drawing.Color.LightSkyBlue;
			this.ClientSize = new System.Drawing.Size(240, 320);
			this.Controls.Add(this.labelTitle);
			this.Controls.Add(this.labelCode);
			this.Controls.Add(this.tbCode);
			this.Controls.Add(this.btnRegister);
			this.Controls.Add(this.btnCancel);
			this.ForeColor = System.Drawing.Color.Navy;
			this.MinimizeBox = false;
			this.Name = "RegistrationForm";
			this.ResumeLayout(false);
		}
	}
}
