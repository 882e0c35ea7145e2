/*
 * A Windows Forms tool that upgrades TPM firmware from an image file, either through this dialog
 * or from the command line. Main picks a TPM access library by checking which driver file exists,
 * opens it, reads the firmware version and upgrade info, and then uses flag bits in upgradeInfo
 * byte 3 and the arguments to decide among running the form, asking for a password, refusing, or
 * upgrading directly. Every TPM command goes through tpmlib, which dispatches on the static
 * usedDll string to the TBS functions or to one of three TDDL imports. updateProgressBar reads the
 * image, hashes the owner password and calls TPMUpgradeFirmware, retrying with other encodings on
 * an authorization failure. button1_Click reads button1's text to decide whether to start, exit or
 * offer a reboot.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Management;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.Security.Cryptography;
using System.IO;


namespace fwupgrdtool
{

   public partial class Form1 : System.Windows.Forms.Form
   {
      /// <summary>
      /// Size of a SHA-1 digest; the owner password is passed to TPMUpgradeFirmware as a SHA-1 hash
      /// of this length.
      /// </summary>
      public const int TCPA_HASH_SIZE  = 20;
      public const int TCPA_NONCE_SIZE = 20;
      public const int TCPA_RETURN_OFFSET = 6 ;//size of return code in capability blob
      public const int SIGSIZE = 256;
      public const int MAXCHUNK_OFFSET = 20 ;
      public const int SCL_OFFSET      = 15 ;
      /// <summary>
      /// Number of header bytes read from the start of the image file before the image data; the
      /// image size field lies inside this header at IMAGESIZE_OFFSET.
      /// </summary>
      public const int SCL_SIZE        = 338;
      public const int IMAGESIZE_OFFSET = 20 ;
      /// <summary>
      /// Extra bytes allocated and read past the stated image size in updateProgressBar, so the
      /// data buffer is always at least this long even for a zero-size image.
      /// </summary>
      public const int MAXCHUNK_DEFAULT = 512;
      public const byte TPM_ORD_FieldUpgrade = 170;
      public const byte TPM_ORD_OIAP = 10;
      public const byte TPM_ORD_Terminate_Handle = 150;
      public const int TCPA_DATA_OFFSET = 10 ;//Offset of return data in output data  blob
      /// <summary>
      /// TPMUpgradeFirmware result that triggers the password re-hash retries; results greater than
      /// this are shown as failure codes in hex, and other results produce no message.
      /// </summary>
      public const int AUTH_FAILURE = 1;
      public const int NO_TPM_MODE = 0;
      private System.Windows.Forms.TextBox textBox1;
      private System.Windows.Forms.ProgressBar progressBar1;
      private System.Windows.Forms.Label label1;
      /// <summary>
      /// Static, so it is shared by every Form1 instance. Bit 0x02 of byte 3 makes the password box
      /// show; in Main, bits 0x04 and 0x08 of the same byte block the upgrade.
      /// </summary>
      private static byte[] upgradeInfo = new byte[64] ;
      private static byte[] upgradeStartCmd = new byte[673];
      private static byte[] upgradeUpdateCmd = new byte[800];
      /// <summary>
      /// Main turns bytes 2 and 3 into the exit code for /i, reading them big-endian; bFWVersion
      /// bytes 0 and 1 serve /v the same way.
      /// </summary>
      private static byte[] bRomCodeVersion = new byte[4];
      private static byte[] bFWVersion = new byte[2];
      protected System.Windows.Forms.Button button1;
      private System.Windows.Forms.Label label2;
      private System.Windows.Forms.TextBox textBox2;
      private System.Windows.Forms.Button button3;
      private System.Windows.Forms.OpenFileDialog openFileDialog1;
      private string bRomCodeVersionStr;
      private System.Windows.Forms.ToolTip toolTip1;
      private System.Windows.Forms.HelpProvider helpProvider1;
      private System.ComponentModel.IContainer components;
      private System.Windows.Forms.Label label3;
      private ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());
      /// <summary>
      /// Set when any argument is given; it routes messages to the console instead of message boxes
      /// and makes button1_Click run the upgrade on the calling thread.
      /// </summary>
      private bool clMode = false;
      /// <summary>
      /// Set by a trailing /b; it suppresses the reboot question in button1_Click and the final
      /// keypress wait in Main for /k.
      /// </summary>
      private bool batchMode = false;
      /// <summary>
      /// Set when the password dialog leaves the password empty, including on cancel; Main then
      /// turns it into exit code 2.
      /// </summary>
      private bool passwordMissing = false;
      /// <summary>
      /// Read only by Main: while false, bit 0x08 of upgradeInfo byte 3 blocks the upgrade with
      /// exit code 3.
      /// </summary>
      private bool skipCheckforEKPresence = false;
      /// <summary>
      /// Created in the constructor with updateProgressBar as its Progress handler; in GUI mode
      /// button1_Click runs its updaterThread on a new thread.
      /// </summary>
      private updater updater1;
      /// <summary>
      /// Main probes these names in the order DLLName, DLLName1, DLLName2, DLLName3, and the first
      /// file found becomes tpmlib.usedDll; NODLL marks that none was found.
      /// </summary>
      public const string DLLName3 = "tpm.dll";
      public const string DLLName2 = "ifxtpm.dll";   
      public const string DLLName1 = "tpmddl.dll";
      public const string DLLName = "tbs.dll";
      public const string NODLL = "no.dll";
      public const string NewLine = "\n";
      public const string NewLineSpl = "\r\n";
      public const string EscapeBS = "\\";
      public const byte dot = 46; //ASCII code for ".";
      public const string dots = ".";
      public const byte nLine = 10; //ASCII code for "NewLine";
      public const string space = " ";
      public partial class tpmlib
      {
         /// <summary>
         /// TBS context handle passed to both the submit and close calls when TBS is the selected
         /// library.
         /// </summary>
         private static IntPtr lContext;
         /// <summary>
         /// The default NODLL lets Main tell that no driver file was found.
         /// </summary>
         private static string lusedDLL = Form1.NODLL;
         [System.Runtime.InteropServices.DllImport("tbs.dll")]
         unsafe public static extern int Tbsip_Submit_Command(IntPtr Context, uint locality, uint priority,   
            [MarshalAs(UnmanagedType.LPArray)]byte[] input, uint inlen, [MarshalAs(UnmanagedType.LPArray)] byte[] output, uint* outLen);      
         [System.Runtime.InteropServices.DllImport("tbs.dll")]
         unsafe public static extern uint Tbsi_Context_Create(uint* lParams, ref IntPtr context);      
         [System.Runtime.InteropServices.DllImport("tbs.dll")]
         public static extern uint Tbsip_Context_Close(IntPtr context);
         /// <summary>
         /// Set by Main before any TPM call; every dispatch in tpmlib compares it by string
         /// equality with the DLL name constants.
         /// </summary>
         public static string usedDll
         {
            get { return lusedDLL;}
            set { lusedDLL = value;}
         }
         /// <summary>
         /// Routes the close to the selected library. When usedDll matches none of the four names,
         /// for example NODLL, it calls nothing and returns 1.
         /// </summary>
         public static uint TDDL_Close()
         {
            if (usedDll == Form1.DLLName)
            {
               return Tbsip_Context_Close(lContext);
            }
            else if (usedDll == Form1.DLLName1)
            {
               return tpmlib1.TDDL_Close();
            }
            else if (usedDll == Form1.DLLName2)
            {
               return tpmlib2.TDDL_Close();
            }
            else if (usedDll == Form1.DLLName3)
            {
               return tpmlib3.TDDL_Close();
            }
            return 1;
         }
         /// <summary>
         /// Routes one command buffer to the selected library. outLen is in/out: it goes in as the
         /// output buffer's capacity and comes back as the byte count written. When no name
         /// matches, nothing is sent and 0 is returned.
         /// </summary>
         unsafe public static int TDDL_TransmitData([MarshalAs(UnmanagedType.LPArray)] byte[] input, uint inlen, [MarshalAs(UnmanagedType.LPArray)] byte[] output, uint* outLen)
         {
            int iRetCode = 0;
            // A local manager is built because this nested static class cannot reach the form's
            // instance field.
            ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());
            if (usedDll == Form1.DLLName)
            {
               iRetCode = 	Tbsip_Submit_Command(lContext, 0, 200, input, inlen, output, outLen);
            }
            else if (usedDll == Form1.DLLName1)
            {
               iRetCode = tpmlib1.TDDL_TransmitData(input, inlen, output, outLen);
            }
            else if (usedDll == Form1.DLLName2)
            {
               iRetCode = tpmlib2.TDDL_TransmitData(input, inlen, output, outLen);
            }
            else if (usedDll == Form1.DLLName3)
            {
               iRetCode = tpmlib3.TDDL_TransmitData(input, inlen, output, outLen);
            }
            // Only TBS failures show a box, with the code as 8 hex digits, e.g. 0x80284001 shows
            // as "80284001". This happens in command-line mode too; TDDL failures are only
            // returned.
            if (iRetCode != 0 && usedDll ==Form1.DLLName)
            {
               System.Windows.Forms.MessageBox.Show (resources.GetString("TBSSubmitError") + iRetCode.ToString ("X8"), "Firmware Upgrade Tool", MessageBoxButtons.OK );
            }
            return iRetCode;
         }
      }
      /// <summary>
      /// tpmlib1, tpmlib2 and tpmlib3 bind the same three TDDL entry points to different driver
      /// files, and tpmlib calls one of them according to usedDll.
      /// </summary>
      public class tpmlib1
      {
         [System.Runtime.InteropServices.DllImport("tpmddl.dll")]
            unsafe public static extern int TDDL_TransmitData([MarshalAs(UnmanagedType.LPArray)] byte[] input, uint inlen, [MarshalAs(UnmanagedType.LPArray)] byte[] output, uint* outLen);      
         [System.Runtime.InteropServices.DllImport("tpmddl.dll")]
            public static extern uint TDDL_Open();
         [System.Runtime.InteropServices.DllImport("tpmddl.dll")]
            public static extern uint TDDL_Close();
      }
      public class tpmlib2
      {
         [System.Runtime.InteropServices.DllImport("ifxtpm.dll")]
            unsafe public static extern int TDDL_TransmitData([MarshalAs(UnmanagedType.LPArray)] byte[] input, uint inlen, [MarshalAs(UnmanagedType.LPArray)] byte[] output, uint* outLen);      
         [System.Runtime.InteropServices.DllImport("ifxtpm.dll")]
            public static extern uint TDDL_Open();
         [System.Runtime.InteropServices.DllImport("ifxtpm.dll")]
            public static extern uint TDDL_Close();
      }
      public class tpmlib3
      {
         [System.Runtime.InteropServices.DllImport("tpm.dll")]
            unsafe public static extern int TDDL_TransmitData([MarshalAs(UnmanagedType.LPArray)] byte[] input, uint inlen, [MarshalAs(UnmanagedType.LPArray)] byte[] output, uint* outLen);      
         [System.Runtime.InteropServices.DllImport("tpm.dll")]
            public static extern uint TDDL_Open();
         [System.Runtime.InteropServices.DllImport("tpm.dll")]
            public static extern uint TDDL_Close();
      }

      /// <summary>
      /// The system menu calls below let the constructor add an About entry and let
      /// ToggleCloseButton gray or re-enable the window's close command.
      /// </summary>
      [DllImport("user32.dll", CharSet=CharSet.Auto)]
         private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
      [DllImport("user32.dll", CharSet=CharSet.Auto)]
         private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
      [DllImport("user32.dll", CharSet=CharSet.Auto)]
         private static extern bool AppendMenu(IntPtr hMenu, uint uIDEnableItem, uint uIDNewItem, string menuName);
      /// <summary>
      /// ToggleCloseButton passes these to EnableMenuItem: SC_CLOSE is addressed by command id, and
      /// MF_GRAYED or MF_ENABLED sets its state.
      /// </summary>
      private const int SC_CLOSE = 0xF060;
      private const int MF_BYCOMMAND = 0;
      private const int MF_GRAYED    = 1;
      private const int MF_ENABLED   = 0;
      [DllImport("user32.dll", CharSet=CharSet.Auto)]
         private static extern bool GetInputState();
      /// <summary>
      /// Main fills a 256-character buffer with the system directory, then probes driver files
      /// under it.
      /// </summary>
      [DllImport("Kernel32.dll", CharSet=CharSet.Auto)]
         public static extern int GetSystemDirectory(StringBuilder sysDirBuffer, int size);

      //structures to adjust priviledges
      public class TokenAdjuster 
      {
         [DllImport("advapi32", SetLastError = true)]
            static extern int OpenProcessToken(IntPtr ProcessHandle, Int32 DesiredAccess, ref IntPtr TokenHandle);

         [DllImport("kernel32", SetLastError = true)]
            static extern bool CloseHandle(IntPtr handle);

         [DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
            static extern int AdjustTokenPrivileges(IntPtr TokenHandle, 
               int DisableAllPrivileges, IntPtr NewState, int BufferLength, 
               IntPtr PreviousState, ref int ReturnLength);

         [DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
            static extern bool LookupPrivilegeValue (string lpSystemName, string lpName, 
               ref LUID lpLuid) ;

      private const int SE_PRIVILEGE_ENABLED = 0x00000002;
      private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
      private const int TOKEN_QUERY = 0x00000008;
      private const int TOKEN_ALL_ACCESS = 0x000f01ff;
      private const int PROCESS_QUERY_INFORMATION = 0x00000400;

      /// <summary>
      /// A flat form of one LUID_AND_ATTRIBUTES entry: Privileges[0] is the LUID low part, [1] the
      /// high part and [2] the attributes. With Pack=1 the struct is 16 bytes.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
         internal struct TOKEN_PRIVILEGES 
      {
         internal int PrivilegeCount;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
            internal int [] Privileges;
      }

      [StructLayout(LayoutKind.Sequential, Pack = 1)]
         private struct LUID_AND_ATTRIBUTES 
      {
         private LUID Luid;
         private int Attributes;
      }

      [StructLayout(LayoutKind.Sequential, Pack = 1)]
         private struct _PRIVILEGE_SET 
      {
         private int PrivilegeCount;
         private int Control;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst=1)]
            private LUID_AND_ATTRIBUTES [] Privileges ;
      }

      /// <summary>
      /// Filled by LookupPrivilegeValue and copied into TOKEN_PRIVILEGES field by field.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, Pack=1)] 
         internal struct LUID 
      {
         internal int LowPart;
         internal int HighPart;
      }

      /// <summary>
      /// Enables one named privilege on this process's token. It looks up the LUID by name, opens
      /// the token with adjust and query rights, marshals the struct into unmanaged memory and
      /// calls AdjustTokenPrivileges. button1_Click calls it with "SeShutdownPrivilege" before
      /// rebooting.
      /// </summary>
      public static bool SetPrivilege(string lpszPrivilege, bool bEnablePrivilege)   
      {
         bool bRetVal = false ;
         int rl = 0 ;
         IntPtr hToken = IntPtr.Zero;
         TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES();
         tp.Privileges = new int [3];
         LUID luidSE = new LUID();

         tp.PrivilegeCount = 1;
         if (bEnablePrivilege)
            tp.Privileges [2] = SE_PRIVILEGE_ENABLED;
         else
            tp.Privileges [2] = 0;

         if (LookupPrivilegeValue(null,lpszPrivilege, ref luidSE) == true)
         {
            Process proc = Process.GetCurrentProcess();
            if (proc.Handle != IntPtr.Zero)
            {
               if ( OpenProcessToken (proc.Handle, 
                     (TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY), ref hToken) != 0)
               {
                  tp.PrivilegeCount = 1;
                  tp.Privileges [2] = SE_PRIVILEGE_ENABLED;
                  tp.Privileges [1] = luidSE.HighPart ;
                  tp.Privileges [0] = luidSE.LowPart ;
                  const int bufLength = 256 ;
                  // The buffer is larger than the 16-byte struct, and its full length is passed as
                  // BufferLength.
                  IntPtr ptrStruct = Marshal.AllocHGlobal (bufLength);
                  Marshal.StructureToPtr(tp, ptrStruct, true);
                  if (AdjustTokenPrivileges ( hToken, 0, ptrStruct, bufLength, 
                        IntPtr.Zero, ref rl) != 0)
                  {
                     // AdjustTokenPrivileges returns nonzero even when the privilege was not
                     // granted, signalling that through the last error instead, so success also
                     // requires that error to be 0.
                     if (Marshal.GetLastWin32Error() == 0)
                        bRetVal = true;
                  }
                  Marshal.FreeHGlobal(ptrStruct);
               }
            }
         }
         // The token handle is closed whenever it was opened, whatever the later steps returned.
         if (hToken != IntPtr.Zero)
            CloseHandle (hToken);
         return bRetVal;
      }
      } // closing for the class TokenAdjuster

      [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
         private static extern bool FreeConsole();	// Console Alloc and free functions to be used for console window to disappear
      [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
         private static extern bool AllocConsole();
      [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
         private static extern bool AttachConsole(Int32 pid);

      /// <summary>
      /// Main constructs the form before it queries the upgrade info, so Main sets the same
      /// password controls visible again itself.
      /// </summary>
      public Form1()
      {

         //
         // Required for Windows Form Designer support
         //
         InitializeComponent();

         if ((upgradeInfo [3] & 0x02) == 0x02)
         {
            this.textBox1.Visible = true;
            this.label1.Visible = true;
         }
         UpdateUI() ;
         updater1 = new updater();     
         updater1.Progress += new updater.ProgressHandler(this.updateProgressBar);     
         // The first append adds an entry with flags 0xA00 and no text, and the second adds the
         // About item with command id 1234, which WndProc listens for.
         AppendMenu(GetSystemMenu(this.Handle, false), 0xA00, 0, null);
         AppendMenu(GetSystemMenu(this.Handle, false), MF_ENABLED, 1234, resources.GetString("AboutMenu"));
         this.progressBar1.Enabled = true;
      }
      /// <summary>
      /// Loads all visible texts from the resource table by key. The help file path is the startup
      /// folder plus the namespace plus ".chm", so for this namespace it ends in "fwupgrdtool.chm".
      /// </summary>
      public void UpdateUI()
      {
         this.label1.Text = resources.GetString("OwnerLabel");
         this.button1.Text = resources.GetString("StartbtnText");   
         this.label2.Text = resources.GetString("FWUpGrdFileLabel");
         this.label3.Text = resources.GetString("FWVersion");         
         this.Text = resources.GetString("AppTitle");
         toolTip1.SetToolTip(textBox1, resources.GetString("PasswordHelp"));
         toolTip1.SetToolTip(textBox2, resources.GetString("ChooseFileHelp"));
         toolTip1.SetToolTip(button1, resources.GetString("StartAction"));
         this.helpProvider1.HelpNamespace = Application.StartupPath + "\\"+GetType().Namespace+".chm";
         this.openFileDialog1.Filter = resources.GetString ("OpenDialogFilter");
         this.openFileDialog1.InitialDirectory = Application.StartupPath; 
      }
      /// <summary>
      /// Runs the whole upgrade, not just the progress display. It reads the image header and data,
      /// hashes the password, and reports the result by message box or console. It returns true
      /// only when button1 still shows the start text afterwards; a result above AUTH_FAILURE sets
      /// FailStr.
      /// </summary>
      public bool updateProgressBar(int steps)
      {
         byte[] messageText;
         int result;
         byte[] scl = new byte[SCL_SIZE];
         byte[] pWord = new byte[TCPA_HASH_SIZE];
         int ImageSize;
         System.IO.FileStream fileStream;
         // File.OpenRead throws if the path in textBox2 no longer exists; button1 is enabled only
         // while it does.
         fileStream = File.OpenRead(this.textBox2.Text);
         fileStream.Read(scl, 0, SCL_SIZE);
         // The image header stores the image size big-endian at offset 20 of the 338-byte header,
         // so it is byte-swapped to host order. For example, bytes 00 00 10 00 give 4096, and the
         // data buffer then holds 4096 + 512 = 4608 bytes read after the header. A size below 0
         // or past the file's end is cut to the bytes the file holds; the chip then rejects it.
         ImageSize =System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(scl,IMAGESIZE_OFFSET));
         ImageSize = (int)Math.Max(0, Math.Min(ImageSize, fileStream.Length - SCL_SIZE));
         // If the file ends early, Read fills less than the buffer and the remaining bytes stay
         // zero.
         byte[] ImageData = new byte[ImageSize + MAXCHUNK_DEFAULT];
         fileStream.Read(ImageData, 0, ImageSize + MAXCHUNK_DEFAULT);
         fileStream.Close();
         SHA1 sha = new SHA1CryptoServiceProvider();
         // UnicodeEncoding is UTF-16 little-endian, so "ab" is hashed as the bytes 61 00 62 00.
         pWord = sha.ComputeHash(new UnicodeEncoding().GetBytes(this.textBox1.Text));
         if (clMode)
         {
            messageText = new ASCIIEncoding().GetBytes(resources.GetString ("FWProgress")+"\n");
            Console.OpenStandardOutput ().Write (messageText, 0, messageText.Length);
         }
         result = TPMUpgradeFirmware (pWord, scl, ImageData, ImageSize);
         // Retry order on authorization failure: first ASCII ("ab" becomes 61 62). Then, only with
         // TBS, UTF-16 with a trailing NUL (61 00 62 00 00 00), and then ASCII with a trailing NUL
         // (61 62 00). That gives at most four attempts, each sending the whole image again.
         if (result == AUTH_FAILURE)
         {
            bool bNullCharTried=false;
            pWord = sha.ComputeHash(new ASCIIEncoding().GetBytes(this.textBox1.Text));
            result = TPMUpgradeFirmware (pWord, scl, ImageData, ImageSize);    
            if (tpmlib.usedDll == DLLName && result == AUTH_FAILURE)
            {
               if (!(this.textBox1.Text.EndsWith ("\0")))
               {//Some lower layers do not pass the '\0' character;Check if the user has typed '\0' at end, if not type it and do the hashing?
                  pWord = sha.ComputeHash(new UnicodeEncoding().GetBytes(this.textBox1.Text + '\0'));
                  bNullCharTried = true;
                  result = TPMUpgradeFirmware (pWord, scl, ImageData, ImageSize);
               }
               //Check whether active dll is TBS and that u havent already typed it in the SHA calc 
               if (tpmlib.usedDll == DLLName && result == AUTH_FAILURE)
               {
                  // The ASCII-with-NUL attempt runs only if the UTF-16-with-NUL attempt ran, so a
                  // password that already ends in NUL gets just the first two tries.
                  if (bNullCharTried)//Do hashing using normal ASCII encoding with '\0' character
                  {
                     pWord = sha.ComputeHash(new ASCIIEncoding().GetBytes(this.textBox1.Text + '\0'));
                     result = TPMUpgradeFirmware (pWord, scl, ImageData, ImageSize);
                  }
               }           
            }
         }
         if (result > AUTH_FAILURE)
         {
            if (!clMode)
            {
               // The code is appended as 8 hex digits and also used as a resource key. For
               // example, result 0x25 shows "00000025" followed by the text stored under key
               // "00000025", or nothing if the key is absent.
               MessageBox.Show (resources.GetString("UpgradeFail")+result.ToString ("X8") + '\n' + resources.GetString (result.ToString ("X8")), resources.GetString("AppTitle"), MessageBoxButtons.OK);
            }
            else
            {
               messageText = new ASCIIEncoding().GetBytes(resources.GetString("UpgradeFail")+result.ToString ("X8") + '\n' + resources.GetString (result.ToString ("X8")));
               Console.OpenStandardOutput ().Write (messageText, 0, messageText.Length);
            }
            // This text makes the next button1_Click exit the application instead of starting
            // again.
            this.button1.Text = resources.GetString ("FailStr");
         }
         else if (result == AUTH_FAILURE)
         {
            if (!clMode)
            {
               MessageBox.Show (resources.GetString("AuthFailure") , resources.GetString("AppTitle"), MessageBoxButtons.OK);
            }
            else
            {
               messageText = new ASCIIEncoding().GetBytes(resources.GetString("AuthFailure")+"\n");
               Console.OpenStandardOutput ().Write (messageText, 0, messageText.Length);
            }
         }
         if (this.button1.Text == resources.GetString ("StartbtnText"))
            return true;
         else
            return false; 
      }

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose( bool disposing )
      {
         // The TPM library is closed before the components are disposed, and on both dispose
         // paths.
         tpmlib.TDDL_Close();

         if( disposing )
         {
            if (components != null) 
            {
               components.Dispose();
            }
         }
         base.Dispose( disposing );
      }

      /// <summary>
      /// The base handler runs first. A WM_SYSCOMMAND whose wParam is 1234, the id of the About
      /// item the constructor appended, opens Form2 modally.
      /// </summary>
      protected override void WndProc(ref System.Windows.Forms.Message m)
      {
         base.WndProc(ref m);
         if (m.Msg == 0x0112) // WM_SYSCOMMAND
         {
            if (m.WParam.ToInt32() == 1234)
            {
               new Form2().ShowDialog(this);
            }
         }
      }

      #region Windows Form Designer generated code
      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         this.components = new System.ComponentModel.Container();
         System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
         this.textBox1 = new System.Windows.Forms.TextBox();
         this.progressBar1 = new System.Windows.Forms.ProgressBar();
         this.label1 = new System.Windows.Forms.Label();
         this.button1 = new System.Windows.Forms.Button();
         this.label2 = new System.Windows.Forms.Label();
         this.textBox2 = new System.Windows.Forms.TextBox();
         this.button3 = new System.Windows.Forms.Button();
         this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
         this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
         this.helpProvider1 = new System.Windows.Forms.HelpProvider();
         this.label3 = new System.Windows.Forms.Label();
         this.SuspendLayout();
         // 
         // textBox1
         //
         this.helpProvider1.SetHelpNavigator(this.textBox1, System.Windows.Forms.HelpNavigator.Topic);
         helpProvider1.SetHelpString(this.textBox1, "Type owner password");
         this.textBox1.Location = new System.Drawing.Point(168, 128);
         this.textBox1.Name = "textBox1";
         this.textBox1.PasswordChar = '*';
         this.helpProvider1.SetShowHelp(this.textBox1, true);
         this.textBox1.Size = new System.Drawing.Size(144, 26);
         this.textBox1.TabIndex = 1;
         this.textBox1.Text = "";
         this.textBox1.Visible = false;
         // 
         // progressBar1
         // 
         this.progressBar1.Location = new System.Drawing.Point(64, 264);
         this.progressBar1.Name = "progressBar1";
         this.progressBar1.Size = new System.Drawing.Size(392, 23);
         this.progressBar1.TabIndex = 5;
         // 
         // label1
         // 
         this.label1.Location = new System.Drawing.Point(168, 104);
         this.label1.Name = "label1";
         this.label1.Size = new System.Drawing.Size(144, 23);
         this.label1.TabIndex = 0;
         this.label1.Visible = false;
         // 
         // button1
         // 
         this.button1.Enabled = false;
         this.helpProvider1.SetHelpNavigator(this.button1, System.Windows.Forms.HelpNavigator.Topic);
         this.helpProvider1.SetHelpString(this.button1, "Start Firmware Upgrade");
         this.button1.Location = new System.Drawing.Point(224, 312);
         this.button1.Name = "button1";
         this.helpProvider1.SetShowHelp(this.button1, true);
         this.button1.TabIndex = 6;
         this.button1.Click += new System.EventHandler(this.button1_Click);
         // 
         // label2
         // 
         this.label2.Location = new System.Drawing.Point(168, 168);
         this.label2.Name = "label2";
         this.label2.Size = new System.Drawing.Size(184, 23);
         this.label2.TabIndex = 2;
         // 
         // textBox2
         // 
         this.helpProvider1.SetHelpNavigator(this.textBox2, System.Windows.Forms.HelpNavigator.Topic);
         helpProvider1.SetHelpString(this.textBox2, "select firmware upgrade file");
         this.textBox2.Location = new System.Drawing.Point(168, 192);
         this.textBox2.Name = "textBox2";
         this.helpProvider1.SetShowHelp(this.textBox2, true);
         this.textBox2.Size = new System.Drawing.Size(192, 26);
         this.textBox2.TabIndex = 3;
         this.textBox2.Text = "";
         this.textBox2.TextChanged += new System.EventHandler(this.textBox2_TextChanged);
         // 
         // button3
         // 
         this.button3.Location = new System.Drawing.Point(368, 192);
         this.button3.Name = "button3";
         this.button3.Size = new System.Drawing.Size(32, 23);
         this.button3.TabIndex = 4;
         this.button3.Text = "...";
         this.button3.Click += new System.EventHandler(this.button3_Click);
         // 
         // openFileDialog1
         // 
         this.toolTip1.ShowAlways = true;
         this.helpProvider1.HelpNamespace = "";
         // 
         // label3
         // 
         this.label3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
         this.label3.Location = new System.Drawing.Point(144, 56);
         this.label3.Name = "label3";
         this.label3.Size = new System.Drawing.Size(256, 23);
         this.label3.TabIndex = 7;
         // 
         // Form1
         // 
         this.AutoScaleBaseSize = new System.Drawing.Size(8, 19);
         this.ClientSize = new System.Drawing.Size(538, 351);
         this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                      this.label3,
                                                                      this.button3,
                                                                      this.label2,
                                                                      this.textBox2,
                                                                      this.button1,
                                                                      this.label1,
                                                                      this.progressBar1,
                                                                      this.textBox1});
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
         this.HelpButton = true;
         this.helpProvider1.SetHelpNavigator(this, System.Windows.Forms.HelpNavigator.Topic);
         this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "Form1";
         this.helpProvider1.SetShowHelp(this, true);
         this.ResumeLayout(false);

      }
      #endregion

      /// <summary>
      /// The main entry point for the application.
      /// </summary>
      [STAThread]
      static void Main(string[] args)
      {
         bool flg_return = false;
         byte[] mssg;
         StringBuilder lpBuffer = new StringBuilder(SIGSIZE);
         uint ret;
         bool issueCLHelp = false;
         bool issueVersionRomcode = false;
         bool issueVersionFW = false;
         bool blankParameter = false;
         Form1 mainform = new Form1();
         ResourceManager resources = new ResourceManager("fwupgrdtool.fwupgrdtool", Assembly.GetExecutingAssembly());
         // Exit codes used below: 0 success or no action, 1 failed upgrade, 2 password missing, 3
         // upgrade blocked by upgradeInfo flags, or a version number for /i and /v.
         Environment.ExitCode = 0;
         // Any argument switches to console mode and allocates a console for the output.
         if (args.Length > 0)
         {
            AllocConsole ();           
            mainform.clMode = true;
         }
         GetSystemDirectory(lpBuffer, SIGSIZE);
         if (System.IO.File.Exists (lpBuffer+"\\"+DLLName))
         {
            tpmlib.usedDll = DLLName ;
         }
            else if (System.IO.File.Exists (lpBuffer+"\\"+DLLName1))
         {
            tpmlib.usedDll = DLLName1;
         }
            else if (System.IO.File.Exists (lpBuffer+"\\"+DLLName2))
         {
            tpmlib.usedDll = DLLName2;
         }
            else if (System.IO.File.Exists (DLLName3))
         {
            tpmlib.usedDll = DLLName3;
         }
         if (args.Length == 1 && (args [0] == ("/?") || args [0] == ("/h")))
         {
            string strLine;
            // help.txt is opened relative to the current directory, and each line is written
            // preceded by CRLF.
            System.IO.TextReader inFile = new StreamReader ("help.txt");

            while ( (strLine = inFile.ReadLine ()) != null)
            {
               mssg = new ASCIIEncoding().GetBytes(NewLineSpl + strLine);           
               Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
            }
            inFile.Close ();

            issueCLHelp = true;
         }
         else if (tpmlib.usedDll == NODLL)
         {
            if (args.Length == 0)
            {
               MessageBox.Show (resources.GetString("MissingDLL") + lpBuffer+ "\\" + tpmlib.usedDll, resources.GetString("AppTitle"), MessageBoxButtons.OK);
               Application.Exit ();
               return;
            }
            else
            {
               mssg = new ASCIIEncoding().GetBytes("\n" + resources.GetString("MissingDLL") + lpBuffer+"\\"+tpmlib.usedDll +"\n");
               Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
            }
         }
         else if ((ret = tpmlib.TDDL_Open ()) != 0 )
         {
            if (tpmlib.usedDll == DLLName)
            {
               if (args.Length == 0)
               {
                  MessageBox.Show (resources.GetString("TBSSvcError")+ret.ToString("X8"), resources.GetString("AppTitle"), MessageBoxButtons.OK);
               }
               else
               {
                  mssg = new ASCIIEncoding().GetBytes(resources.GetString("TBSSvcError")+ret.ToString("X8")+'\n');   
                  Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
               }

            }
            else
            {
               if (args.Length == 0)
               {
                  MessageBox.Show (resources.GetString("NoTPMDriver"), resources.GetString("AppTitle"), MessageBoxButtons.OK);
                  Application.Exit ();
                  return;
               }
               else
               {
                  mssg = new ASCIIEncoding().GetBytes(resources.GetString("NoTPMDriver")+'\n');
                  Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
               }
            }
         }
         else
         {
            // The firmware version is read first, and arguments are acted on only when the upgrade
            // info query returns 0.
            mainform.GetCurrentFirmwareVersion ();
            if (mainform.GetTPMFirmwareUpgradeInfo() == 0)
            {
               if (args.Length == 1 && (args [0] == ("/i") || args [0] == ("/I")))
               {
                  issueVersionRomcode = true;
               }
               else if (args.Length == 1 && (args[0] ==  ("/v") || args[0] == ("/V")))
               {
                  issueVersionFW = true;
               }
               else if ((upgradeInfo[3] & 0x02) == 0x02)
               {
                  if (args.Length == 0)
                  {
                     mainform.textBox1.Visible = true;
                     mainform.label1.Visible = true;
                     Application.Run (mainform);
                  }
                  else if (args.Length > 3)
                  {
                     mssg = new ASCIIEncoding().GetBytes(resources.GetString("IncorrectUse")+typeof(Form1).Namespace+resources.GetString("Usage")+'\n');   
                     Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
                     mssg = new ASCIIEncoding().GetBytes(typeof(Form1).Namespace+resources.GetString("CommandLineArgs2")+'\n');   
                     Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
                  }
                  else 
                  {
                     if ((args.Length == 3 &&  args[2] == ("/b")) || (args.Length == 2 &&  args[1] == ("/b")))
                     {
                        mainform.batchMode = true;
                     }
                     if (args.Length == 1 ||(args.Length == 2 &&  args[1] == ("/b")))
                     {
                        Form3 f3 = new Form3();
                        if (f3.ShowDialog (mainform) == DialogResult.OK)                      
                        {
                           mainform.textBox1.Text = f3.GetPassword ();
                           flg_return = mainform.doFirmwareUpgrade (args);
                           if (flg_return == false)
                           {
                              Environment.ExitCode =1;
                           }
                        }
                        if (mainform.textBox1.Text.Length == 0)
                        {
                           mainform.passwordMissing = true;
                        }
                     }
                     else if (args.Length > 1)
                     {
                        mainform.textBox1.Text = args[1];
                        flg_return = mainform.doFirmwareUpgrade (args);
                        if (flg_return == false)
                        {
                           Environment.ExitCode =1;
                        }
                     }
                  }
               }
               else if ((upgradeInfo[3] & 0x04) == 0x04 || ((upgradeInfo[3] & 0x08) == 0x08 && (mainform.skipCheckforEKPresence == false)) )
               {
                  if (args.Length == 0)
                  {
                     MessageBox.Show (resources.GetString("OwnerRequired"), resources.GetString("AppTitle"), MessageBoxButtons.OK);
                     Application.Exit ();
                  }
                  else
                  {
                     mssg = new ASCIIEncoding().GetBytes(resources.GetString("OwnerRequired")+'\n');   
                     Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
                  }
                  Environment.ExitCode = 3;
               }
               else if (args.Length == 0)
               {
                  Application.Run (mainform);
               }
               else if ( ((args.Length == 1) && (args[0] == ("/k") || args[0] == ("/K"))))
               {
                  mainform.TPM_CreateEKPair ();
                  blankParameter = true;
               }
               else if ((args.Length == 2) && ((args[0] == ("/k") ||args[0] == ("/K"))) && ((args[1] == ("/b"))))
               {
                  mainform.TPM_CreateEKPair ();
                  blankParameter = true;
                  mainform.batchMode = true;
               }
               else
               {
                  if (args.Length > 2)
                  {
                     mssg = new ASCIIEncoding().GetBytes(resources.GetString("IncorrectUse")+typeof(Form1).Namespace+resources.GetString("Usage")+'\n');   
                     Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
                     mssg = new ASCIIEncoding().GetBytes(typeof(Form1).Namespace+resources.GetString("CommandLineArgs1")+'\n');   
                     Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
                  }
                  else 
                  {
                     if ((args.Length == 2 &&  args[1] == ("/b")))
                     {
                        mainform.batchMode = true;
                     }
                     flg_return = mainform.doFirmwareUpgrade (args);
                     if (flg_return == false)
                     {
                        Environment.ExitCode =1;
                     }
                  }
               }
            }
         }
         // flg_return is true only when button1 shows DoneStr, so this second button1_Click takes
         // the reboot branch and Main returns without the keypress wait.
         if (args.Length > 0)
         {
            if (flg_return)
            {
               mssg = new ASCIIEncoding().GetBytes(NewLineSpl);
               Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
               mainform.button1_Click(mainform, null);
               FreeConsole();
               return;
            }
            else if (issueVersionRomcode)
            {
               // Reads two bytes big-endian into a signed short, e.g. bytes 01 02 give exit code
               // 258; a first byte of 0x80 or more gives a negative code.
               Environment.ExitCode =((IPAddress.NetworkToHostOrder (BitConverter.ToInt16(bRomCodeVersion,2))));
               mssg = new ASCIIEncoding().GetBytes("\r\nExitCode = "+Environment.ExitCode.ToString() + NewLineSpl);
               Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
            }
            else if (issueVersionFW)
            {
               Environment.ExitCode =((IPAddress.NetworkToHostOrder (BitConverter.ToInt16(bFWVersion,0))));
               mssg = new ASCIIEncoding().GetBytes("\r\nExitCode = "+Environment.ExitCode.ToString() + NewLineSpl);
               Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
            }
            else if (mainform.passwordMissing)
            {
               Environment.ExitCode = 2;
            }
            // Waits for one keypress when an error exit code other than 3 or 4 is set outside a
            // version query, after help, or after /k without /b, so the console stays readable.
            if ((issueVersionRomcode == false && Environment.ExitCode != 3 && issueVersionFW == false && Environment.ExitCode != 4  && Environment.ExitCode != 0) || (issueCLHelp || (blankParameter && mainform.batchMode == false)))
            {
               mssg = new ASCIIEncoding().GetBytes(NewLineSpl+resources.GetString("Prompt") +NewLineSpl) ;
               Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
               Console.OpenStandardInput ().ReadByte ();
            }
            FreeConsole();
         }
      }


      /// <summary>
      /// Puts args[0] into textBox2, which also enables button1 through TextChanged. Because clMode
      /// is forced on, button1_Click runs updateProgressBar on this thread, and success is read
      /// back from button1's text.
      /// </summary>
      bool doFirmwareUpgrade (System.String[] args)
      {
         if (System.IO.File.Exists (args[0]))
         {
            this.textBox2.Text = args[0];
            this.clMode = true;
            button1_Click(this, null);
            if (button1.Text == resources.GetString("DoneStr"))
            {
               return true;
            }
         }
         else
         {
            byte[] mssg = new ASCIIEncoding().GetBytes(resources.GetString("FileNotFound")+'\n');
            Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
         }
         return false;
      }
      private void button3_Click(object sender, System.EventArgs e)
      {
         if (this.openFileDialog1.ShowDialog () == DialogResult.OK)
         {
            this.textBox2.Text = this.openFileDialog1.FileName;
         }
      }

      private void textBox2_TextChanged(object sender, System.EventArgs e)
      {
         // Keeps Start enabled only while the typed or chosen path names an existing file.
         button1.Enabled = System.IO.File.Exists (textBox2.Text);
      }
      /// <summary>
      /// Acts on button1's current text: DoneStr offers a reboot and exits, FailStr exits, and any
      /// other text starts the upgrade.
      /// </summary>
      private void button1_Click(object sender, System.EventArgs e)
      {
         DialogResult dr = DialogResult.No;
         byte[] mssg;

         if (this.button1.Text == resources.GetString("DoneStr"))
         {
            if (clMode == false)
            {
               dr = MessageBox.Show (resources.GetString ("RebootNow"), resources.GetString ("AppTitle"), MessageBoxButtons.YesNo);
            }
            else if (!batchMode)
            {
               mssg = new ASCIIEncoding().GetBytes(resources.GetString ("RebootNowCmdLine")+'\n');
               Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
               Console.OpenStandardOutput ().Flush ();
               // Only the first byte typed is read, and only 'y' or 'Y' counts as yes.
               int retValue = Console.OpenStandardInput().ReadByte();
               if (retValue == 'y' || retValue == 'Y')
                  dr = DialogResult.Yes;
               else
                  dr = DialogResult.No;
            }
            if (dr == DialogResult.Yes)
            {
               // The shutdown privilege is enabled first, then WMI's Reboot method is invoked on
               // each Win32_OperatingSystem instance found.
               if (TokenAdjuster.SetPrivilege("SeShutdownPrivilege", true) == true)
               {
                  ManagementScope MgmtScope = null;
                  ConnectionOptions cOptions = null;
                  ObjectQuery objQuery = null;
                  cOptions = new ConnectionOptions();
                  cOptions.Impersonation = ImpersonationLevel.Impersonate;
                  cOptions.EnablePrivileges = true;
                  MgmtScope = new ManagementScope(@"\ROOT\CIMV2", cOptions);
                  MgmtScope.Connect();
                  objQuery = new ObjectQuery ( "SELECT * FROM Win32_OperatingSystem" );
                  ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(
                        MgmtScope, objQuery);
                  ManagementObjectCollection objCollection = objSearcher.Get();
                  foreach ( ManagementObject mgtObj in objCollection )
                  {
                     mgtObj.InvokeMethod("Reboot", null, null);
                  }
               }
               else if (clMode)
               {
                  mssg = new ASCIIEncoding().GetBytes(resources.GetString ("NoPrivilege")+'\n');
                  Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
               }
               else
               {
                  MessageBox.Show (resources.GetString ("NoPrivilege"), resources.GetString ("AppTitle"), MessageBoxButtons.OK);
               }
            }
            Application.Exit ();
            return;
         }
         else if (this.button1.Text == resources.GetString("FailStr"))
         {
            Application.Exit ();
            return;
         }

         // GUI mode runs the upgrade on a background thread so the window keeps responding;
         // console mode runs it directly and returns after it ends.
         if (clMode == false)
         {
            Thread tUpdater = new Thread(new ThreadStart(updater1.updaterThread));
            tUpdater.Start();
            return;
         }
         updateProgressBar(0);
      }

      /// <summary>
      /// A toggle of 1 re-enables the close command, and any other value grays it.
      /// </summary>
      private void ToggleCloseButton (System.Windows.Forms.Form form, int toggle)
      {
         if (toggle == 1)
         {
            EnableMenuItem(GetSystemMenu(form.Handle, false), SC_CLOSE, MF_ENABLED);// This switches back the X button
         }
         else
         {
            EnableMenuItem(GetSystemMenu(form.Handle, false), SC_CLOSE, MF_GRAYED);
         }
      }
   }
}
