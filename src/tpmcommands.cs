/*
 * Builds and sends TPM 1.2 commands to read the firmware and ROM code version, query and run a
 * field upgrade, and create the endorsement key pair. Each command goes through TransmitCommand,
 * which writes the big-endian header and returns one result code. GetTPMFirmwareUpgradeInfo fills
 * upgradeInfo, which TPMUpgradeFirmware reads for the block size and the owner-authorisation bit,
 * so it has to run first.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace fwupgrdtool
{
   public partial class Form1
   {
      public const byte TPM_ORD_GetCapability = 101;
      public const byte TPM_ORD_CreateEndorsementKeyPair = 120;
      public const byte TPM_CAP_VERSION_VAL = 26;
      public const byte TPM_TAG_RQU_COMMAND = 0xC1;
      public const byte TPM_TAG_RQU_AUTH1_COMMAND = 0xC2;

      /// <summary>
      /// Writes value as four big-endian bytes: HostToNetworkOrder reverses it on a little-endian
      /// host, so 14 is stored as 00 00 00 0E.
      /// </summary>
      private static void PutUInt32(byte[] buffer, int offset, int value)
      {
         Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), 0, buffer, offset, 4);
      }

      /// <summary>
      /// Fills in the command's header (tag, paramSize, ordinal) and sends it. Returns the driver's
      /// code when it fails, else the TPM's return code.
      /// </summary>
      unsafe private static int TransmitCommand(byte[] cmd, int cmdLen, byte tag, byte ordinal, byte[] rsp)
      {
         uint rspLen = (uint)rsp.Length;
         cmd[0] = 0;
         cmd[1] = tag;
         // paramSize is cmdLen, not cmd.Length, so a buffer larger than its command, as
         // upgradeStartCmd is without authorisation, sends only its first cmdLen bytes.
         PutUInt32(cmd, 2, cmdLen);
         PutUInt32(cmd, 6, ordinal);
         int result = tpmlib.TDDL_TransmitData(cmd, (uint)cmdLen, rsp, &rspLen);
         // A driver failure returns the driver's own code, so callers get either kind of code; 0
         // means both the driver and the TPM succeeded.
         if (result != 0)
            return result;
         return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rsp, TCPA_RETURN_OFFSET));
      }

      public void GetCurrentFirmwareVersion()
      {
         byte[] cmd = new byte[TCPA_DATA_OFFSET + 8];
         byte[] rsp = new byte[64];
         // capArea is the big-endian UINT32 26, with only its low byte set, and subCapSize stays
         // zero.
         cmd[TCPA_DATA_OFFSET + 3] = TPM_CAP_VERSION_VAL;
         if (TransmitCommand(cmd, cmd.Length, TPM_TAG_RQU_COMMAND, TPM_ORD_GetCapability, rsp) != 0)
            return;
         // TPM_CAP_VERSION_INFO follows respSize: the version (major, minor, revMajor, revMinor) is
         // bytes 16-19 and the vendor-specific ROM code version bytes 29-32.
         Array.Copy(rsp, 18, bFWVersion, 0, 2);
         Array.Copy(rsp, 29, bRomCodeVersion, 0, 4);
         bRomCodeVersionStr = bRomCodeVersion[0] + dots + bRomCodeVersion[1] + dots + bRomCodeVersion[2] + dots + bRomCodeVersion[3];
         this.label3.Text = resources.GetString("FWVersion") + bFWVersion[0] + dots + bFWVersion[1] + " / " + bRomCodeVersionStr;
      }

      public int GetTPMFirmwareUpgradeInfo()
      {
         byte[] cmd = new byte[TCPA_DATA_OFFSET + 1];
         byte[] rsp = new byte[TCPA_DATA_OFFSET + 64];
         // Subcommand 1 asks for the upgrade info. upgradeInfo is overwritten only on success, so
         // after a failure it keeps its earlier contents.
         cmd[TCPA_DATA_OFFSET] = 1;
         int result = TransmitCommand(cmd, cmd.Length, TPM_TAG_RQU_COMMAND, TPM_ORD_FieldUpgrade, rsp);
         if (result == 0)
            Array.Copy(rsp, TCPA_DATA_OFFSET, upgradeInfo, 0, upgradeInfo.Length);
         return result;
      }

      /// <summary>
      /// Sends the SCL header (start, owner-authorised when upgradeInfo byte 3 has 0x02), the
      /// image (ImageSize bytes, read from the SCL) in blocks of the chip's max chunk size, then
      /// complete.
      /// </summary>
      public int TPMUpgradeFirmware(byte[] pWord, byte[] scl, byte[] ImageData, int ImageSize)
      {
         byte[] rsp = new byte[TCPA_DATA_OFFSET + 64];
         // The block size is the big-endian 16-bit value in upgradeInfo, so bytes 0x02 0x00 give
         // 512. Zero falls back to MAXCHUNK_DEFAULT.
         int chunk = (upgradeInfo[MAXCHUNK_OFFSET] << 8) | upgradeInfo[MAXCHUNK_OFFSET + 1];
         // sclEnd is where the start command's parameters end and, with owner authorisation, where
         // the auth trailer begins.
         int sclEnd = SCL_OFFSET + SCL_SIZE;
         int length = sclEnd;
         byte tag = TPM_TAG_RQU_COMMAND;
         int result = 0;
         if (chunk == 0)
            chunk = MAXCHUNK_DEFAULT;
         // The window's close button gets 0 before the upgrade and 1 once it ends, whatever the
         // result.
         if (!clMode)
            ToggleCloseButton(this, 0);
         upgradeStartCmd[TCPA_DATA_OFFSET] = 2;
         PutUInt32(upgradeStartCmd, TCPA_DATA_OFFSET + 1, SCL_SIZE);
         Array.Copy(scl, 0, upgradeStartCmd, SCL_OFFSET, SCL_SIZE);
         // Bit 0x02 of upgradeInfo byte 3 requires owner authorisation. Without it the start
         // command goes out with tag 0xC1 and no trailer.
         if ((upgradeInfo[3] & 0x02) == 0x02)
         {
            // OIAP: ownerAuth is the HMAC, keyed by the password's digest, of SHA-1(ordinal and
            // parameters), nonceEven, nonceOdd and continueAuthSession (1).
            result = TransmitCommand(new byte[TCPA_DATA_OFFSET], TCPA_DATA_OFFSET, TPM_TAG_RQU_COMMAND, TPM_ORD_OIAP, rsp);
            // If OIAP fails, result carries its code and every later step is skipped: no start
            // command, no Terminate_Handle, no blocks.
            if (result == 0)
            {
               tag = TPM_TAG_RQU_AUTH1_COMMAND;
               byte[] authData = new byte[TCPA_HASH_SIZE + 2 * TCPA_NONCE_SIZE + 1];
               // The ordinal is a big-endian UINT32 whose low byte is TPM_ORD_FieldUpgrade. It is
               // followed by the parameters from the subcommand byte through the SCL.
               byte[] ordinalAndParams = new byte[4 + sclEnd - TCPA_DATA_OFFSET];
               ordinalAndParams[3] = TPM_ORD_FieldUpgrade;
               Array.Copy(upgradeStartCmd, TCPA_DATA_OFFSET, ordinalAndParams, 4, sclEnd - TCPA_DATA_OFFSET);
               new SHA1CryptoServiceProvider().ComputeHash(ordinalAndParams).CopyTo(authData, 0);
               // The OIAP reply data holds the authHandle (4 bytes) and then nonceEven. nonceOdd
               // comes from the random generator.
               Array.Copy(rsp, TCPA_DATA_OFFSET + 4, authData, TCPA_HASH_SIZE, TCPA_NONCE_SIZE);
               new RNGCryptoServiceProvider().GetBytes(authData, TCPA_HASH_SIZE + TCPA_NONCE_SIZE, TCPA_NONCE_SIZE);
               authData[authData.Length - 1] = 1;
               // The trailer after the SCL holds the authHandle, then nonceOdd with
               // continueAuthSession, then the HMAC, so length grows by 5 + nonce size + hash
               // size.
               Array.Copy(rsp, TCPA_DATA_OFFSET, upgradeStartCmd, sclEnd, 4);
               Array.Copy(authData, TCPA_HASH_SIZE + TCPA_NONCE_SIZE, upgradeStartCmd, sclEnd + 4, TCPA_NONCE_SIZE + 1);
               new HMACSHA1(pWord).ComputeHash(authData).CopyTo(upgradeStartCmd, sclEnd + 5 + TCPA_NONCE_SIZE);
               length = sclEnd + 5 + TCPA_NONCE_SIZE + TCPA_HASH_SIZE;
            }
         }
         if (result == 0)
            result = TransmitCommand(upgradeStartCmd, length, tag, TPM_ORD_FieldUpgrade, rsp);
         // The session handle is closed after the start command whether or not it succeeded. Its
         // result is ignored, so result still holds the start command's code.
         if (tag == TPM_TAG_RQU_AUTH1_COMMAND)
         {
            byte[] terminate = new byte[TCPA_DATA_OFFSET + 4];
            Array.Copy(upgradeStartCmd, sclEnd, terminate, TCPA_DATA_OFFSET, 4);
            TransmitCommand(terminate, terminate.Length, TPM_TAG_RQU_COMMAND, TPM_ORD_Terminate_Handle, rsp);
         }
         if (!clMode)
            progressBar1.Maximum = ImageSize;
         // Each block is one FieldUpgrade subcommand 3, and the loop stops at the first failure.
         // For example, 1300 bytes with chunk 512 go as 512, 512 and 276, one dot or progress step
         // each.
         for (int offset = 0; result == 0 && offset < ImageSize; offset += chunk)
         {
            int size = Math.Min(chunk, ImageSize - offset);
            upgradeUpdateCmd[TCPA_DATA_OFFSET] = 3;
            upgradeUpdateCmd[TCPA_DATA_OFFSET + 1] = (byte)(size >> 8);
            upgradeUpdateCmd[TCPA_DATA_OFFSET + 2] = (byte)size;
            Array.Copy(ImageData, offset, upgradeUpdateCmd, TCPA_DATA_OFFSET + 3, size);
            result = TransmitCommand(upgradeUpdateCmd, TCPA_DATA_OFFSET + 3 + size, TPM_TAG_RQU_COMMAND, TPM_ORD_FieldUpgrade, rsp);
            if (result == 0 && clMode)
               Console.OpenStandardOutput().Write(new byte[] {dot}, 0, 1);
            else if (result == 0)
               progressBar1.Value = offset + size;
         }
         if (clMode)
            Console.OpenStandardOutput().Write(new byte[] {nLine}, 0, 1);
         if (result == 0)
         {
            byte[] complete = new byte[TCPA_DATA_OFFSET + 1];
            complete[TCPA_DATA_OFFSET] = 4;
            result = TransmitCommand(complete, complete.Length, TPM_TAG_RQU_COMMAND, TPM_ORD_FieldUpgrade, rsp);
         }
         if (result == 0)
            this.button1.Text = resources.GetString("DoneStr");
         if (!clMode)
            ToggleCloseButton(this, 1);
         return result;
      }

      public void TPM_CreateEKPair()
      {
         // TPM_KEY_PARMS: RSA, encScheme 3, sigScheme 1, then the RSA parms: 2048 bits, 2 primes,
         // the default exponent.
         byte[] keyParms = {0, 0, 0, 1, 0, 3, 0, 1, 0, 0, 0, 12, 0, 0, 8, 0, 0, 0, 0, 2, 0, 0, 0, 0};
         // The returned TPM_PUBKEY is keyParms, a 4-byte key length and SIGSIZE key bytes. The
         // reply carries it and then the SHA-1 checksum.
         int pubKeySize = keyParms.Length + 4 + SIGSIZE;
         byte[] cmd = new byte[TCPA_DATA_OFFSET + TCPA_NONCE_SIZE + keyParms.Length];
         byte[] rsp = new byte[TCPA_DATA_OFFSET + pubKeySize + TCPA_HASH_SIZE];
         byte[] pubKeyAndNonce = new byte[pubKeySize + TCPA_NONCE_SIZE];
         byte[] mssg;
         // The random antiReplay nonce opens the data and is hashed again below against the reply.
         new RNGCryptoServiceProvider().GetBytes(cmd, TCPA_DATA_OFFSET, TCPA_NONCE_SIZE);
         keyParms.CopyTo(cmd, TCPA_DATA_OFFSET + TCPA_NONCE_SIZE);
         bool created = TransmitCommand(cmd, cmd.Length, TPM_TAG_RQU_COMMAND, TPM_ORD_CreateEndorsementKeyPair, rsp) == 0;
         // The checksum is the SHA-1 of the returned TPM_PUBKEY followed by antiReplay.
         Array.Copy(rsp, TCPA_DATA_OFFSET, pubKeyAndNonce, 0, pubKeySize);
         Array.Copy(cmd, TCPA_DATA_OFFSET, pubKeyAndNonce, pubKeySize, TCPA_NONCE_SIZE);
         byte[] checksum = new SHA1CryptoServiceProvider().ComputeHash(pubKeyAndNonce);
         // created stays true only when the command succeeded and every checksum byte matches.
         // After a failure rsp is still compared, but that cannot make created true.
         for (int i = 0; i < TCPA_HASH_SIZE; i++)
            created = created && checksum[i] == rsp[TCPA_DATA_OFFSET + pubKeySize + i];
         mssg = new ASCIIEncoding().GetBytes(resources.GetString(created ? "EKPairCreated" : "EKPairFailed") + '\n');
         Console.OpenStandardOutput ().Write (mssg, 0, mssg.Length);
         if (!created)
            Environment.ExitCode = 1;
      }
   }
}
