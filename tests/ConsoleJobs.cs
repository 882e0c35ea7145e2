/*
 * Runs the built program as a console process against a state file. The tests check output and
 * exit codes for help, driver choice, version queries, upgrades with and without an owner
 * password, command-line errors, endorsement key creation and the reboot prompt. Every run goes
 * through Tpm.Run, which returns standard output followed by standard error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace fwupgrdtool.Tests
{
   public class ConsoleJobs
   {
      /// <summary>
      /// Each Tpm.Run sets this through its out parameter, and asserts read the latest run's value.
      /// </summary>
      int exitCode;

      [Fact]
      public void HelpPrintsEveryLineOfHelpTxt()
      {
         string output = Tpm.Run(out exitCode, Tpm.State(), "/?");
         foreach (string line in File.ReadAllLines(Path.Combine(Tpm.Bin, "help.txt")))
            Assert.Contains(line, output);
      }

      [Fact]
      public void DriverOrderAndMissingChip()
      {
         string state = Tpm.State(), noChip = state + ".missing";
         // The drivers that Main must not choose are empty files: loading one would fail.
         Func<string[], string, string> run = (present, chosen) =>
         {
            // Each call gets a fresh root, used as both SystemRoot and working directory. tpm.dll
            // goes in the root and the others in system32.
            string root = Tpm.Temp();
            foreach (string name in present)
            {
               string path = name == "tpm.dll" ? Path.Combine(root, name) : Path.Combine(root, "system32", name);
               if (name == chosen)
                  File.Copy(Path.Combine(Tpm.Stubs, "tpm.so"), path);
               else
                  File.WriteAllText(path, "");
            }
            return Tpm.Run(out exitCode, chosen == null ? noChip : state, "/v", "", root, root);
         };
         string[] all = {"tbs.dll", "tpmddl.dll", "ifxtpm.dll", "tpm.dll"};
         // Run i keeps drivers i onwards, so Main must pick the first one present, in the order
         // tbs.dll, tpmddl.dll, ifxtpm.dll, tpm.dll. 784 shows the chip was read.
         for (int i = 0; i < all.Length; i++)
            Assert.Contains("ExitCode = 784", run(all.Skip(i).ToArray(), all[i]));
         Assert.Contains(Tpm.Text("MissingDLL"), run(new string[0], null));
         Assert.Contains(Tpm.Text("TBSSvcError") + "8028400F", Tpm.Run(out exitCode, noChip, "/v"));
         string root2 = Tpm.Temp();
         File.Copy(Path.Combine(Tpm.Stubs, "tpm.so"), Path.Combine(root2, "tpm.dll"));
         Assert.Contains(Tpm.Text("NoTPMDriver"), Tpm.Run(out exitCode, noChip, "/v", "", root2, root2));
      }

      [Fact]
      public void VersionsAreTheExitCodes()
      {
         // 784 is 3 × 256 + 16, matching the version parts 3.16 in the state file, and the process
         // exit code keeps only its low byte, 16. /i gives 258, which is 1 × 256 + 2 from romcode
         // 0.0.1.2.
         Assert.Contains("ExitCode = 784", Tpm.Run(out exitCode, Tpm.State(), "/v"));
         Assert.Equal(784 & 0xFF, exitCode);
         Assert.Contains("ExitCode = 258", Tpm.Run(out exitCode, Tpm.State(), "/i"));
      }

      [Fact]
      public void UpgradeWithoutOwnerInstallsTheImage()
      {
         string state = Tpm.State();
         // 1300 bytes in 512-byte blocks print three dots, and /b leaves out the reboot prompt. /v
         // then reads 1025, which is 4 × 256 + 1 from the image's version 1.2.4.1.
         string output = Tpm.Run(out exitCode, state, Tpm.Image(1300) + " /b");
         Assert.Equal(0, exitCode);
         Assert.Contains(Tpm.Text("FWProgress") + "\n...\n", output);
         Assert.DoesNotContain(Tpm.Text("RebootNowCmdLine"), output);
         Assert.Contains("ExitCode = 1025", Tpm.Run(out exitCode, state, "/v"));
      }

      [Fact]
      public void BlocksFollowTheChipsMaxChunkElseTheDefault()
      {
         // Chunk 100 splits 250 bytes into 100, 100 and 50. Chunk 0 falls back to a default that
         // takes 512 bytes in one block.
         Assert.Contains("\n...\n", Tpm.Run(out exitCode, Tpm.State(maxchunk: 100), Tpm.Image(250) + " /b"));
         Assert.Equal(0, exitCode);
         Assert.Contains("\n.\n", Tpm.Run(out exitCode, Tpm.State(maxchunk: 0), Tpm.Image(512) + " /b"));
         Assert.Equal(0, exitCode);
      }

      [Fact]
      public void OwnerPasswordOnTheCommandLine()
      {
         string auth = Tpm.OwnerAuth(Encoding.Unicode.GetBytes("secret"));
         // The state's ownerauth is the SHA-1 of the UTF-16 password.
         Tpm.Run(out exitCode, Tpm.State("0x02", auth), Tpm.Image(600) + " secret /b");
         Assert.Equal(0, exitCode);
         Assert.Contains(Tpm.Text("AuthFailure"), Tpm.Run(out exitCode, Tpm.State("0x02", auth), Tpm.Image(600) + " wrong /b"));
         Assert.Equal(1, exitCode);
      }

      [Fact]
      public void PasswordHashedAsAsciiPassesOnTheRetry()
      {
         string state = Tpm.State("0x02", Tpm.OwnerAuth(Encoding.ASCII.GetBytes("secret")));
         Assert.DoesNotContain(Tpm.Text("AuthFailure"), Tpm.Run(out exitCode, state, Tpm.Image(600) + " secret /b"));
         Assert.Equal(0, exitCode);
      }

      [Fact]
      public void OwnerRequiredEndsWithExitCode3()
      {
         Assert.Contains(Tpm.Text("OwnerRequired"), Tpm.Run(out exitCode, Tpm.State("0x04"), Tpm.Image(600) + " /b"));
         Assert.Equal(3, exitCode);
      }

      [Fact]
      public void ErrorsOfTheCommandLine()
      {
         Assert.Contains(Tpm.Text("FileNotFound"), Tpm.Run(out exitCode, Tpm.State(), "nofile.bin /b"));
         Assert.Equal(1, exitCode);
         Assert.Contains("fwupgrdtool" + Tpm.Text("CommandLineArgs1"), Tpm.Run(out exitCode, Tpm.State(), "a b c"));
         // A bit flipped in the image after its hash was written makes the chip return 00000009,
         // which is shown with its own resource text.
         string output = Tpm.Run(out exitCode, Tpm.State(), Tpm.Image(1300, true) + " /b");
         Assert.Contains(Tpm.Text("UpgradeFail") + "00000009\n" + Tpm.Text("00000009"), output);
         Assert.Contains(Tpm.Text("Prompt"), output);
         Assert.Equal(1, exitCode);
      }

      [Fact]
      public void EndorsementKeyPairIsMadeOnce()
      {
         string state = Tpm.State();
         Assert.Contains(Tpm.Text("EKPairCreated"), Tpm.Run(out exitCode, state, "/k /b"));
         Assert.Equal(0, exitCode);
         // The second run reuses the state the first run changed, so creation fails with exit code
         // 1.
         Assert.Contains(Tpm.Text("EKPairFailed"), Tpm.Run(out exitCode, state, "/k /b"));
         Assert.Equal(1, exitCode);
      }

      [Fact]
      public void RebootAskedAfterTheUpgrade()
      {
         // Without /b the program asks to reboot. The answer on standard input decides whether the
         // reboot call's name reaches standard error.
         string output = Tpm.Run(out exitCode, Tpm.State(), Tpm.Image(600), "y\n");
         Assert.Contains(Tpm.Text("RebootNowCmdLine"), output);
         Assert.Contains("Win32_OperatingSystem.Reboot", output);
         Assert.DoesNotContain("Win32_OperatingSystem.Reboot", Tpm.Run(out exitCode, Tpm.State(), Tpm.Image(600), "n\n"));
      }
   }
}
