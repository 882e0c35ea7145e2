/*
 * Prompts for the owner password in a text box masked with '*'. OK closes it with its dialog
 * result, also on Enter, and Cancel does the same, also on Escape. The caller then reads the typed
 * text through GetPassword.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace fwupgrdtool
{
   /// <summary>
   /// Asks for the owner password when the command line gives none.
   /// </summary>
   public class Form3 : System.Windows.Forms.Form
   {
      private System.Windows.Forms.Label label1;
      private System.Windows.Forms.TextBox textBox1;
      private System.Windows.Forms.Button button1;
      private System.Windows.Forms.Button button2;
      private ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());

      public Form3()
      {
         InitializeComponent();
         this.Text = resources.GetString("AppTitle");
         this.label1.Text = resources.GetString("OwnerLabel");
      }

      /// <summary>
      /// Returns the text as typed, or an empty string when nothing was entered.
      /// </summary>
      public string GetPassword()
      {
         return this.textBox1.Text;
      }

      #region Windows Form Designer generated code
      private void InitializeComponent()
      {
         System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
         this.label1 = new System.Windows.Forms.Label();
         this.textBox1 = new System.Windows.Forms.TextBox();
         this.button1 = new System.Windows.Forms.Button();
         this.button2 = new System.Windows.Forms.Button();
         this.SuspendLayout();
         // 
         // label1
         // 
         this.label1.Location = new System.Drawing.Point(16, 16);
         this.label1.Name = "label1";
         this.label1.Size = new System.Drawing.Size(224, 23);
         this.label1.TabIndex = 0;
         // 
         // textBox1
         // 
         this.textBox1.Location = new System.Drawing.Point(16, 40);
         this.textBox1.Name = "textBox1";
         this.textBox1.PasswordChar = '*';
         this.textBox1.Size = new System.Drawing.Size(224, 26);
         this.textBox1.TabIndex = 1;
         this.textBox1.Text = "";
         // 
         // button1
         // 
         this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
         this.button1.Location = new System.Drawing.Point(40, 80);
         this.button1.Name = "button1";
         this.button1.TabIndex = 2;
         this.button1.Text = "OK";
         // 
         // button2
         // 
         this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
         this.button2.Location = new System.Drawing.Point(136, 80);
         this.button2.Name = "button2";
         this.button2.TabIndex = 3;
         this.button2.Text = "Cancel";
         // 
         // Form3
         // 
         this.AcceptButton = this.button1;
         this.CancelButton = this.button2;
         this.ClientSize = new System.Drawing.Size(256, 120);
         this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                      this.button2,
                                                                      this.button1,
                                                                      this.textBox1,
                                                                      this.label1});
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
         this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "Form3";
         this.ResumeLayout(false);
      }
      #endregion
   }
}
