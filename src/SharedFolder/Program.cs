using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Shared

{
    /// <summary>
    /// Console entry that checks for .NET and Excel, shares the ZippyDoc folder and grants share
    /// permissions on it.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var path = @"C:\Program Files\ZIPPYDOC\ZIPPYDOC For Excel\";
            var folderPath = Path.Combine(path, "ZippyDoc");
            // The checks only show message boxes and never stop the run, so sharing happens
            // whatever they find.
            DotNetChecker();
             OfficeChecker();
            CreateShareFolder(folderPath, "ZippyDoc", "This is a share folder.");
         }

        public static void OfficeChecker()
        {
            // The Excel.Application CLSID key under HKCR is taken as the sign that Office is
            // installed.
            RegistryKey officeKey = Registry.ClassesRoot.OpenSubKey(@"Excel.Application\CLSID");

            if (officeKey == null)
            {
                MessageBox.Show("You don't have a MicroSoft Office Installed. Install the latest version of MicroSoft Office...!");
            }

        }
        public static void DotNetChecker()
        {
            using (RegistryKey ndpKey = Registry.LocalMachine.
                OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                // Subkeys starting with "v" are version keys. When one has no Version value, the
                // versions of its child keys are printed instead.
                foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                {

                    if (versionKeyName.StartsWith("v"))
                    {
                        RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                        string version = (string)versionKey.GetValue("Version", "");
                        if (version == "")
                        {
                            foreach (string subKeyName in versionKey.GetSubKeyNames())
                            {
                                Console.WriteLine
                                    ("  {0}  {1}", subKeyName, versionKey.OpenSubKey(subKeyName).GetValue("Version", ""));
                            }
                        }
                    }
                    else
                    {
                        // This shows once for each subkey that does not start with "v", so several
                        // keys mean several boxes.
                        MessageBox.Show("You don't have a .Net FrameWork which is required for this Installation. Download the latest .Net FrameWork...!");
                     }

                }

                // Blocks until Enter is pressed, and the share step in Main waits on it.
                Console.ReadLine();
            }

        }

        /// <summary>
        /// A sharing failure propagates out of here. Permission failures, including an account that
        /// is not found, are swallowed by the empty catch.
        /// </summary>
        private static void CreateShareFolder(string folderPath, string sharedname, string description)
        {
            var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        
            Console.WriteLine(assemblyPath);
            ShareFolder(folderPath, sharedname, description);
            string machineName = Environment.MachineName;
            Console.WriteLine(machineName);
            try
            {  
                    // Permissions find the share by the literal "ZippyDoc", so it must match the
                    // name given to ShareFolder. Each call appends one ACE, so Administrators
                    // comes before Everyone in the DACL.
                    AddPermissions(@"ZippyDoc", machineName, "Administrators");
                    AddPermissions(@"ZippyDoc", machineName, "Everyone");
               
            }
            catch
            {
            }
        }



        public static void ShareFolder(string FolderPath, string ShareName, string Description)
        {
            try
            {
                ManagementClass sharefolderClass = new ManagementClass("Win32_Share");

                // Get the parameters for the Create method for sharing a folder
                ManagementBaseObject inParams = sharefolderClass.GetMethodParameters("Create");

                // Fill in input parameters

                inParams["Description"] = Description;
                inParams["Name"] = ShareName;
                inParams["Path"] = FolderPath;
                inParams["Type"] = 0x0; // Disk Drive
                // Null for unlimited users
                // Limit the number of simultaneous users of this data. If you set this to 10, then only 10 users can access this folder at one time.
                inParams["MaximumAllowed"] = null;
                inParams["Access"] = null;
                // Not needed unless you have a password set on the share
                inParams["Password"] = null;

                // Invoke the method on the ManagementClass object
                ManagementBaseObject outParams = sharefolderClass.InvokeMethod("Create", inParams, null);

                // Check to see if the method invocation was successful
                if ((uint)(outParams.Properties["ReturnValue"].Value) != 0)
                {
                    // Any nonzero Win32_Share.Create code ends up here, including a second run
                    // when the share already exists.
                    throw new Exception("There is a problem while sharing the directory.");
                }
            }
            catch (Exception)
            {
                // The bare throw keeps the original stack trace.
                throw;
            }
        }
        /// <summary>
        /// Reads the share's security descriptor, appends one allow ACE for the account and writes
        /// the descriptor back. Existing ACEs are kept. Calling it twice for the same account adds
        /// a second entry. A missing share or a failed read is only traced.
        /// </summary>
        static public void AddPermissions(string sharedFolderName, string domain, string userName)
        {
            ManagementObject sharedFolderSecuritySettings = GetSharedFolderObject(sharedFolderName);
            if (sharedFolderSecuritySettings == null)
            {
                Trace.WriteLine("The shared folder with given name does not exist");
                return;
            }

            ManagementBaseObject securityDescriptor = sharedFolderSecuritySettings.InvokeMethod("GetSecurityDescriptor", null, null);

            if (securityDescriptor == null)
            {
                Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "Error extracting security descriptor of the shared path {0}.", sharedFolderName));
                return;
            }

            int returnCode = Convert.ToInt32(securityDescriptor.Properties["ReturnValue"].Value);
            if (returnCode != 0)
            {
                Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "Error extracting security descriptor of the shared path {0}. Error Code{1}.", sharedFolderName,
                    returnCode.ToString()));
                return;
            }

            ManagementBaseObject sd = securityDescriptor.Properties["Descriptor"].Value as ManagementBaseObject;

            int numberOfExistingACEs = 0;
            ManagementBaseObject[] dacl = sd.Properties["DACL"].Value as ManagementBaseObject[];
            if (dacl == null)
            {
 
                // With no DACL, the new ACE becomes the only entry at index 0. With 2 existing
                // ACEs, the array grows to 3 and the new one goes at index 2.
                dacl = new ManagementBaseObject[1];
            }
            else {
                numberOfExistingACEs = dacl.Length;
                // Enlarge existing one with one empty position for the new ACE
                Array.Resize(ref dacl, dacl.Length + 1);
            }

            // Get the SID of the user whom must get the share permission
            ManagementObject userAccountObject = GetUserAccountObject(domain, userName);
            // If no account matches, userAccountObject is null and this throws.
            ManagementObject securityIdentifierOfUser = new ManagementObject(string.Format("Win32_SID.SID='{0}'", userAccountObject.Properties["SID"].Value as string));
            // Get() loads the Win32_SID instance so BinaryRepresentation and SidLength are filled
            // for CreateTrustee.
            securityIdentifierOfUser.Get();

            // Create a Trustee object with SID of user as input

            ManagementObject trusteeForAccessControlEntry = CreateTrustee(domain, userName, securityIdentifierOfUser);

            // Create an ACE using Trustee as input. This ACE grants the user full control of the share - ACCESS_ALLOWED_ACE_TYPE and AceFlags is false
            ManagementObject accessControlEntry = CreateAccessControlEntry(trusteeForAccessControlEntry, false);

            // Filling existing ACEs or an empty ACE
            dacl[numberOfExistingACEs] = accessControlEntry;

            // Fill modified DACL in Security Descriptor
            sd.Properties["DACL"].Value = dacl;

            // Set modified Sec Descriptor in Security Setting Object
            ManagementBaseObject methodParameters = sharedFolderSecuritySettings.GetMethodParameters("SetSecurityDescriptor");
            methodParameters["Descriptor"] = sd;
            sharedFolderSecuritySettings.InvokeMethod("SetSecurityDescriptor", methodParameters, null);
        }
        /// <summary>
        /// Backslashes are doubled first, so the backslash added before each quote is not doubled
        /// again: a\b'c becomes a\\b\'c. Null is returned unchanged.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
        /// <summary>
        /// Returns the first share security setting with that name, or null when there is none.
        /// </summary>
        private static ManagementObject GetSharedFolderObject(string sharedFolderName)
        {
            ManagementObject shareFolder = null;

            ManagementObjectSearcher queryObj = new ManagementObjectSearcher("Select * from Win32_LogicalShareSecuritySetting where Name = '" + EscapeWql(sharedFolderName) + "'");
            ManagementObjectCollection queryCollection = queryObj.Get();
            if (queryCollection.Count > 0)
            {
                foreach (ManagementObject share in queryCollection)
                {
                    shareFolder = share;
                    break;
                }
            }

            return shareFolder;
        }
        /// <summary>
        /// Matches on both name and domain and returns the first hit, or null.
        /// </summary>
        private static ManagementObject GetUserAccountObject(string domain, string alias)
        {
            ManagementObject userAccountObject = null;

            ManagementObjectSearcher queryObj = new ManagementObjectSearcher(string.Format("select * from Win32_Account where Name = '{0}' and Domain='{1}'", EscapeWql(alias), EscapeWql(domain)));
            ManagementObjectCollection queryCollection = queryObj.Get();

            if (queryCollection.Count > 0)
            {
                foreach (ManagementObject userAccount in queryCollection)
                {
                    userAccountObject = userAccount;
                    break;
                }
            }

            return userAccountObject;
        }
        private static ManagementObject GetAccountSecurityIdentifier(ManagementBaseObject userAccountObject)
        {
            ManagementObject securityIdentifier = new ManagementObject(string.Format("Win32_SID.SID='{0}'", userAccountObject.Properties["SID"].Value as string));
            securityIdentifier.Get();

            return securityIdentifier;
        }
        private static ManagementObject CreateTrustee(string domain, string userName, ManagementObject securityIdentifierOfUser)
        {
            ManagementClass trusteeClass = new ManagementClass("Win32_Trustee");
            ManagementObject trusteeForACE = trusteeClass.CreateInstance();

            // Assigning values to the Trustee class
            trusteeForACE.Properties["Domain"].Value = domain;
            trusteeForACE.Properties["Name"].Value = userName;
            // The trustee carries the SID in binary form with its length, plus the string form.
            trusteeForACE.Properties["SID"].Value = securityIdentifierOfUser.Properties["BinaryRepresentation"].Value;
            trusteeForACE.Properties["SidLength"].Value = securityIdentifierOfUser.Properties["SidLength"].Value;
            trusteeForACE.Properties["SIDString"].Value = securityIdentifierOfUser.Properties["SID"].Value;
            return trusteeForACE;
        }

        private static ManagementObject CreateAccessControlEntry(ManagementObject trustee, bool deny)
        {
            ManagementClass aceClass = new ManagementClass("Win32_ACE");
            ManagementObject ace = aceClass.CreateInstance();

            // Fill up details to  ACE. This can be multiple ACEs in an array in dacl collection of SD of share
            //These AccessMask numeric values are defined in WinNT.h file
            ace.Properties["AccessMask"].Value = 2032127u; // full control value
            // It is 0 for a non-inherited ACE. AceFlags ENUM { OBJECT_INHERIT_ACE (0x01), CONTAINER_INHERIT_ACE (0x02),  NO_PROPAGATE_INHERIT_ACE (0x04), INHERIT_ONLY_ACE (0x08), INHERITED_ACE (0x10), VALID_INHERIT_FLAGS (0x0F), SUCCESSFUL_ACCESS_ACE_FLAG (0x40), FAILED_ACCESS_ACE_FLAG (0x80) };  
            ace.Properties["AceFlags"].Value = 0u;
            // "Win32_ACE.AceType = { 00=ACCESS_ALLOWED, 01=ACCESS_DENIED) }"
            ace.Properties["AceType"].Value = deny ? 1u : 0u;
            ace.Properties["Trustee"].Value = trustee;

            return ace;
        }

    }
}
