/*
 * Helpers for the tests. Each State and Image call writes into a new temporary directory. Run
 * starts the built program under Mono with environment variables pointing it at a root directory,
 * the stubs library path and the state file. Text reads the program's own resource strings, so
 * tests compare against the same texts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fwupgrdtool.Tests
{
   /// <summary>
   /// The chip's state file, upgrade images and runs of the built program, through the stand-ins
   /// of stubs/ (built by make before the tests).
   /// </summary>
   static class Tpm
   {
      public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
      /// <summary>
      /// The stubs directory lies four levels above the test binaries' directory.
      /// </summary>
      public static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs"));
      public static readonly string Windows = Path.Combine(Stubs, "Windows");

      public static string Temp()
      {
         string dir = Path.Combine(Path.GetTempPath(), "fwupgrdtool-" + Guid.NewGuid().ToString("N"));
         // system32 exists from the start, so tests can drop driver files into it.
         Directory.CreateDirectory(Path.Combine(dir, "system32"));
         return dir;
      }

      public static string OwnerAuth(byte[] password)
      {
         // Returns the SHA-1 as 40 upper-case hex digits without dashes, the form the state's
         // ownerauth line takes.
         return BitConverter.ToString(new SHA1CryptoServiceProvider().ComputeHash(password)).Replace("-", "");
      }

      public static string State(string status = "0x00", string ownerauth = "", int maxchunk = 512)
      {
         string path = Path.Combine(Temp(), "tpm.state");
         // ownerauth is padded to 40 hex digits, and maxchunk is 512 unless given.
         File.WriteAllText(path, "version=1.2.3.16\nromcode=0.0.1.2\nstatus=" + status + "\nownerauth=" + ownerauth.PadRight(40, '0') + "\nek=0\nmaxchunk=" + maxchunk + "\n");
         return path;
      }

      /// <summary>An upgrade file: the SCL header (image size, SHA-1, version 1.2.4.1), then the image.</summary>
      public static string Image(int size, bool damaged = false)
      {
         byte[] image = new byte[size], scl = new byte[Form1.SCL_SIZE];
         // Seeding with size makes images of equal size identical.
         new Random(size).NextBytes(image);
         // The size is stored big-endian in bytes 22-23, so only its low 16 bits are kept.
         scl[22] = (byte)(size >> 8);
         scl[23] = (byte)size;
         new SHA1CryptoServiceProvider().ComputeHash(image).CopyTo(scl, 24);
         new byte[] {1, 2, 4, 1}.CopyTo(scl, 44);
         // The bit is flipped after hashing, so the stored SHA-1 no longer matches the image.
         if (damaged)
            image[size / 2] ^= 1;
         string path = Path.Combine(Temp(), "fw.bin");
         using (FileStream f = File.Create(path))
         {
            f.Write(scl, 0, scl.Length);
            f.Write(image, 0, image.Length);
         }
         return path;
      }

      /// <summary>Runs fwupgrdtool.exe under Mono; returns its standard output, then its standard error.</summary>
      public static string Run(out int exitCode, string state, string args, string input = "", string systemRoot = null, string cwd = null)
      {
         ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(Bin, "fwupgrdtool.exe") + " " + args);
         psi.UseShellExecute = false;
         psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
         psi.WorkingDirectory = cwd ?? Bin;
         psi.EnvironmentVariables["SystemRoot"] = systemRoot ?? Windows;
         // Native libraries are searched in the root's system32, then the stubs directory, then
         // the working directory.
         psi.EnvironmentVariables["LD_LIBRARY_PATH"] = (systemRoot ?? Windows) + "/system32:" + Stubs + ":.";
         // MONO_IOMAP makes Mono match Windows-style paths regardless of case and separators.
         psi.EnvironmentVariables["MONO_IOMAP"] = "all";
         psi.EnvironmentVariables["TPM_STATE"] = state;
         using (Process p = Process.Start(psi))
         {
            p.StandardInput.Write(input);
            // Closing standard input gives the program end of input after the given answers.
            p.StandardInput.Close();
            // Standard error is drained in the background so that neither pipe can fill and stall
            // the process while standard output is read.
            var error = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            exitCode = p.ExitCode;
            return output + error.Result;
         }
      }

      public static string Text(string key)
      {
         return new System.Resources.ResourceManager("fwupgrdtool.fwupgrdtool", typeof(Form1).Assembly).GetString(key);
      }
   }
}
