/*
 * Shows the program title and the assembly version in a fixed-size dialog whose only button closes
 * it with DialogResult.OK, also on Enter. The texts come from the fwupgrdtool resources and the
 * icon from Form1's.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace fwupgrdtool
{
   /// <summary>
   /// The About dialog of the system menu: the program's title and version.
   /// </summary>
   public class Form2 : System.Windows.Forms.Form
   {
      private System.Windows.Forms.Label label1;
      private System.Windows.Forms.Button button1;
      private ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());

      public Form2()
      {
         InitializeComponent();
         this.Text = resources.GetString("AppTitle");
         this.label1.Text = resources.GetString("AppTitle") + Form1.space + Assembly.GetExecutingAssembly().GetName().Version;
      }

      #region Windows Form Designer generated code
      private void InitializeComponent()
      {
         System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
         this.label1 = new System.Windows.Forms.Label();
         this.button1 = new System.Windows.Forms.Button();
         this.SuspendLayout();
         // 
         // label1
         // 
         this.label1.Location = new System.Drawing.Point(16, 24);
         this.label1.Name = "label1";
         this.label1.Size = new System.Drawing.Size(296, 23);
         this.label1.TabIndex = 0;
         // 
         // button1
         // 
         this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
         this.button1.Location = new System.Drawing.Point(128, 64);
         this.button1.Name = "button1";
         this.button1.TabIndex = 1;
         this.button1.Text = "OK";
         // 
         // Form2
         // 
         this.AcceptButton = this.button1;
         this.ClientSize = new System.Drawing.Size(328, 104);
         this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                      this.button1,
                                                                      this.label1});
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
         this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "Form2";
         this.ResumeLayout(false);
      }
      #endregion
   }
}
