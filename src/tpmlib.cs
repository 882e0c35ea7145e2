/*
 * Opens the TPM driver that usedDll names. For DLLName it creates a TBS context kept in lContext;
 * for the other three names it calls the matching tpmlib class's TDDL_Open. Any other value
 * returns 1.
 */
using System;

namespace fwupgrdtool
{
   public partial class Form1
   {
      public partial class tpmlib
      {
         unsafe public static uint TDDL_Open()
         {
            if (usedDll == Form1.DLLName)
            {
               // TBS_CONTEXT_PARAMS holds only the version, 1.
               uint version = 1;
               return Tbsi_Context_Create(&version, ref lContext);
            }
            else if (usedDll == Form1.DLLName1)
            {
               return tpmlib1.TDDL_Open();
            }
            else if (usedDll == Form1.DLLName2)
            {
               return tpmlib2.TDDL_Open();
            }
            else if (usedDll == Form1.DLLName3)
            {
               return tpmlib3.TDDL_Open();
            }
            return 1;
         }
      }
   }
}
