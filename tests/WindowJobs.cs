/*
 * Drives the window version of the program inside the test process. StartMain runs Form1.Main on
 * an STA thread. The tests find its forms through Application.OpenForms, read and set their
 * private controls by reflection, and act on them through Invoke or BeginInvoke on the forms'
 * thread. Waits poll in 100 ms steps up to a bound, and Dispose closes whatever is still open and
 * requires Main to return.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace fwupgrdtool.Tests
{
   /// <summary>
   /// The window's jobs: Form1.Main runs in this process on its own thread, through the stand-ins
   /// of stubs/ (tbs.dll), and the test works its forms as a user would.
   /// </summary>
   public class WindowJobs : IDisposable
   {
      /// <summary>
      /// The thread running Form1.Main, which Dispose and some tests join.
      /// </summary>
      Thread main;

      void StartMain(string state, params string[] args)
      {
         // These variables are set for the whole test process, which is why the assembly's tests
         // do not run in parallel.
         Environment.SetEnvironmentVariable("SystemRoot", Tpm.Windows);
         Environment.SetEnvironmentVariable("TPM_STATE", state);
         main = new Thread(() => typeof(Form1).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] {args}));
         // Windows Forms needs a single-threaded apartment for its message loop and dialogs.
         main.SetApartmentState(ApartmentState.STA);
         main.Start();
      }

      /// <summary>The open forms; the program's thread may change the list while it is read.</summary>
      static Form[] OpenForms()
      {
         while (true)
            try { return Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { }
      }

      static Form WaitForm(string typeName)
      {
         // Tries up to 300 times, 100 ms apart, about 30 seconds in all. A form counts only once
         // its handle exists and it is visible.
         for (int i = 0; i < 300; i++)
         {
            Form form = OpenForms().FirstOrDefault(f => f.GetType().Name == typeName && f.IsHandleCreated && f.Visible);
            if (form != null)
               return form;
            Thread.Sleep(100);
         }
         throw new TimeoutException(typeName);
      }

      static T Field<T>(object owner, string name)
      {
         Type type = owner.GetType();
         // A private field may be declared on a base class, as with the dialogs' fields, so the
         // search walks up through BaseType.
         while (type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) == null)
            type = type.BaseType;
         return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
      }

      /// <summary>Waits for the message box, answers it with result and returns its text.</summary>
      static string Answer(DialogResult result)
      {
         Form box = WaitForm("MessageBoxForm");
         // Setting the result on the box's own thread closes the modal box.
         box.BeginInvoke((Action)(() => box.DialogResult = result));
         // Waits up to 10 seconds for the box to leave and for no form to stay disabled while it
         // was modal.
         for (int i = 0; i < 100 && OpenForms().Any(f => f == box || !f.Enabled); i++)
            Thread.Sleep(100);
         // msgbox_text is the private field of Mono's message box form that holds its text.
         return Field<string>(box, "msgbox_text");
      }

      static Form1 StartUpgrade(Form1 form, string file, string password = "")
      {
         form.Invoke((Action)(() =>
         {
            Field<TextBox>(form, "textBox1").Text = password;
            Field<TextBox>(form, "textBox2").Text = file;
            Field<Button>(form, "button1").PerformClick();
         }));
         return form;
      }

      static string ButtonText(Form1 form, string expected)
      {
         Button button = Field<Button>(form, "button1");
         // Polls for up to about 30 seconds and returns the final text, so a mismatch shows in the
         // assertion.
         for (int i = 0; i < 300 && button.Text != expected; i++)
            Thread.Sleep(100);
         return button.Text;
      }

      public void Dispose()
      {
         // Closing every open form lets Main's message loop end. BeginInvoke posts each close to
         // the forms' thread.
         foreach (Form form in OpenForms())
            form.BeginInvoke((Action)form.Close);
         Assert.True(main.Join(20000));
      }

      [Fact]
      public void WindowShowsTitleIconTextsAndVersion()
      {
         StartMain(Tpm.State());
         Form1 form = (Form1)WaitForm("Form1");
         Assert.Equal(Tpm.Text("AppTitle"), form.Text);
         Assert.NotNull(form.Icon);
         Assert.Equal(Tpm.Text("FWVersion") + "3.16 / 0.0.1.2", Field<Label>(form, "label3").Text);
         Assert.Equal(Tpm.Text("FWUpGrdFileLabel"), Field<Label>(form, "label2").Text);
         Assert.Equal(Tpm.Text("ChooseFileHelp"), Field<ToolTip>(form, "toolTip1").GetToolTip(Field<TextBox>(form, "textBox2")));
         // With status 0x00 the password box stays hidden.
         Assert.False(Field<TextBox>(form, "textBox1").Visible);
      }

      [Fact]
      public void StartIsEnabledOnlyForAnExistingFile()
      {
         StartMain(Tpm.State());
         Form1 form = (Form1)WaitForm("Form1");
         string file = Tpm.Image(600);
         Button start = Field<Button>(form, "button1");
         TextBox path = Field<TextBox>(form, "textBox2");
         // A path that names no file leaves Start disabled.
         form.Invoke((Action)(() => path.Text = file + ".none"));
         Assert.False(start.Enabled);
         // BeginInvoke is used because the file dialog runs modally on the form's thread.
         form.BeginInvoke((Action)Field<Button>(form, "button3").PerformClick);
         Form dialog = WaitForm("DialogForm");
         OpenFileDialog chooser = Field<OpenFileDialog>(form, "openFileDialog1");
         dialog.Invoke((Action)(() =>
         {
            // fileNameComboBox and openSaveButton are private controls of Mono's file dialog.
            // Typing the name and clicking them fills textBox2.
            Field<ComboBox>(chooser, "fileNameComboBox").Text = file;
            Field<Button>(chooser, "openSaveButton").PerformClick();
         }));
         for (int i = 0; i < 100 && path.Text != file; i++)
            Thread.Sleep(100);
         Assert.Equal(file, path.Text);
         Assert.True(start.Enabled);
      }

      [Fact]
      public void OwnerPasswordAuthorisesTheUpgrade()
      {
         StartMain(Tpm.State("0x02", Tpm.OwnerAuth(Encoding.Unicode.GetBytes("secret"))));
         Form1 form = (Form1)WaitForm("Form1");
         // Status 0x02 shows the password box and its label.
         Assert.True(Field<TextBox>(form, "textBox1").Visible && Field<Label>(form, "label1").Visible);
         StartUpgrade(form, Tpm.Image(600), "wrong");
         // A wrong password ends in an AuthFailure message box, and the same form then accepts a
         // second try.
         Assert.Equal(Tpm.Text("AuthFailure"), Answer(DialogResult.OK));
         StartUpgrade(form, Tpm.Image(600), "secret");
         Assert.Equal(Tpm.Text("DoneStr"), ButtonText(form, Tpm.Text("DoneStr")));
      }

      [Fact]
      public void UpgradeMovesTheProgressBarAndEndsDone()
      {
         StartMain(Tpm.State());
         Form1 form = StartUpgrade((Form1)WaitForm("Form1"), Tpm.Image(1300));
         Assert.Equal(Tpm.Text("DoneStr"), ButtonText(form, Tpm.Text("DoneStr")));
         ProgressBar bar = Field<ProgressBar>(form, "progressBar1");
         // The bar's maximum is the image size, and its value reaches it after the last block.
         Assert.Equal(1300, bar.Value);
         Assert.Equal(1300, bar.Maximum);
      }

      [Fact]
      public void ChipErrorShowsUpgradeFailAndTheFailButton()
      {
         StartMain(Tpm.State());
         Form1 form = StartUpgrade((Form1)WaitForm("Form1"), Tpm.Image(1300, true));
         // The damaged image makes the chip return 00000009. Once the box is answered, button1
         // reads FailStr.
         Assert.Equal(Tpm.Text("UpgradeFail") + "00000009\n" + Tpm.Text("00000009"), Answer(DialogResult.OK));
         Assert.Equal(Tpm.Text("FailStr"), ButtonText(form, Tpm.Text("FailStr")));
      }

      [Fact]
      public void DoneAsksToRebootYesRebootsNoExits()
      {
         foreach (DialogResult answer in new[] {DialogResult.Yes, DialogResult.No})
         {
            StringWriter error = new StringWriter();
            // The WMI reboot call writes its class and method name to Console.Error, which is
            // captured here for each answer.
            Console.SetError(error);
            StartMain(Tpm.State());
            Form1 form = StartUpgrade((Form1)WaitForm("Form1"), Tpm.Image(600));
            ButtonText(form, Tpm.Text("DoneStr"));
            // Clicking button1 once it reads DoneStr asks whether to reboot.
            form.BeginInvoke((Action)Field<Button>(form, "button1").PerformClick);
            Assert.Equal(Tpm.Text("RebootNow"), Answer(answer));
            // Either answer ends Main, and only Yes leaves the reboot call on standard error.
            Assert.True(main.Join(20000));
            Assert.Equal(answer == DialogResult.Yes, error.ToString().Contains("Win32_OperatingSystem.Reboot"));
         }
      }

      [Fact]
      public void SystemMenuAboutOpensForm2()
      {
         StartMain(Tpm.State());
         Form1 form = (Form1)WaitForm("Form1");
         Type xplat = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI");
         MethodInfo post = xplat.GetMethod("PostMessage", BindingFlags.NonPublic | BindingFlags.Static, null,
            new[] {typeof(IntPtr), typeof(Form).Assembly.GetType("System.Windows.Forms.Msg"), typeof(IntPtr), typeof(IntPtr)}, null);
         // 0x0112 is WM_SYSCOMMAND, posted here with command value 1234, which the test expects to
         // open Form2.
         post.Invoke(null, new object[] {form.Handle, 0x0112, (IntPtr)1234, IntPtr.Zero});
         Form about = WaitForm("Form2");
         Assert.Equal(Tpm.Text("AppTitle") + " 1.0.0.0", Field<Label>(about, "label1").Text);
         about.BeginInvoke((Action)Field<Button>(about, "button1").PerformClick);
         for (int i = 0; i < 100 && about.Visible; i++)
            Thread.Sleep(100);
         Assert.False(about.Visible);
      }

      [Fact]
      public void Form3AsksThePasswordCancelGivesExitCode2()
      {
         string auth = Tpm.OwnerAuth(Encoding.Unicode.GetBytes("secret"));
         foreach (string password in new[] {"secret", null})
         {
            // With owner authorisation required and no password on the command line, Form3 asks
            // for it.
            StartMain(Tpm.State("0x02", auth), Tpm.Image(600), "/b");
            Form prompt = WaitForm("Form3");
            prompt.Invoke((Action)(() =>
            {
               Field<TextBox>(prompt, "textBox1").Text = password ?? "";
               Field<Button>(prompt, password == null ? "button2" : "button1").PerformClick();
            }));
            Assert.True(main.Join(20000));
            // Main runs in this process, so its exit code is Environment.ExitCode here: OK with
            // the right password gives 0, and Cancel gives 2.
            Assert.Equal(password == null ? 2 : 0, Environment.ExitCode);
         }
         // The reset keeps the test process from finishing with the last run's exit code.
         Environment.ExitCode = 0;
      }
   }
}
