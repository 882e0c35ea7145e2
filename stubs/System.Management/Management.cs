// Stand-in for WMI (System.Management), whose Mono build throws NotImplementedException: only
// the members that Form1.button1_Click calls. It reboots nothing: a method invoked on an object
// of the queried class is reported on standard error, as "Win32_OperatingSystem.Reboot".
using System;
using System.Collections.Generic;

namespace System.Management
{
   public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

   public class ConnectionOptions
   {
      public ImpersonationLevel Impersonation { get; set; }
      public bool EnablePrivileges { get; set; }
   }

   public class ManagementScope
   {
      public ManagementScope(string path, ConnectionOptions options) { }
      public void Connect() { }
   }

   public class ObjectQuery
   {
      public ObjectQuery(string queryString) { QueryString = queryString; }
      public string QueryString { get; private set; }
   }

   public class ManagementObjectSearcher
   {
      private readonly ObjectQuery query;
      public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.query = query; }

      // "SELECT * FROM class": this machine has one object of each class.
      public ManagementObjectCollection Get()
      {
         string[] words = query.QueryString.Split(' ');
         int from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
         return new ManagementObjectCollection { new ManagementObject(words[from + 1]) };
      }
   }

   public class ManagementObjectCollection : List<ManagementObject> { }

   public class ManagementObject
   {
      private readonly string className;
      public ManagementObject(string className) { this.className = className; }

      public object InvokeMethod(string methodName, object inParameters, object options)
      {
         Console.Error.WriteLine(className + "." + methodName);
         return null;
      }
   }
}
