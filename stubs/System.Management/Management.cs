// Stands in for WMI (System.Management) where Windows is not at hand: only the members that
// Program.cs calls. Shares are recorded where Windows keeps them, in the registry under
// HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Shares, and their DACLs as SDDL in Shares\Security.
using System.Collections;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A property never set reads as null in this stub, whereas a real WMI object throws
        /// ManagementException for a property its class does not define.
        /// </summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData property;
                if (!properties.TryGetValue(propertyName, out property))
                {
                    property = new PropertyData();
                    properties[propertyName] = property;
                }
                return property;
            }
        }
    }

    public class ManagementBaseObject
    {
        private readonly PropertyDataCollection properties = new PropertyDataCollection();

        public PropertyDataCollection Properties
        {
            get { return properties; }
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName].Value; }
            set { properties[propertyName].Value = value; }
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal const string SharesKey = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares";

        internal readonly string ClassName;

        // A path such as Win32_SID.SID='S-1-1-0': the class, then its key property.
        public ManagementObject(string path)
        {
            Match match = Regex.Match(path, @"^(\w+)(?:\.(\w+)='(.*)')?$");
            ClassName = match.Groups[1].Value;
            if (match.Groups[2].Success)
            {
                this[match.Groups[2].Value] = match.Groups[3].Value;
            }
        }

        public void Get()
        {
            if (ClassName == "Win32_SID")
            {
                SecurityIdentifier sid = new SecurityIdentifier((string)this["SID"]);
                byte[] binary = new byte[sid.BinaryLength];
                sid.GetBinaryForm(binary, 0);
                this["BinaryRepresentation"] = binary;
                this["SidLength"] = (uint)binary.Length;
            }
        }

        /// <summary>
        /// Gives an empty object that accepts any property name, unlike WMI, which gives the
        /// method's declared in-parameters.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// The options and this object's class are ignored, and Create records a share without
        /// checking that its path exists, which real Win32_Share.Create does.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            RegistryKey shares = Registry.LocalMachine.CreateSubKey(SharesKey);
            RegistryKey security = shares.CreateSubKey("Security");
            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = 0u;
            if (methodName == "Create")
            {
                string shareName = (string)inParameters["Name"];
                if (shares.GetValue(shareName) != null)
                {
                    outParameters["ReturnValue"] = 22u; // duplicate share
                }
                else
                {
                    shares.SetValue(shareName, new string[] { "Path=" + inParameters["Path"], "Remark=" + inParameters["Description"], "Type=" + inParameters["Type"] }, RegistryValueKind.MultiString);
                }
            }
            else if (methodName == "GetSecurityDescriptor")
            {
                ManagementBaseObject descriptor = new ManagementBaseObject();
                string sddl = (string)security.GetValue((string)this["Name"]);
                if (sddl != null)
                {
                    RawAcl acl = new RawSecurityDescriptor(sddl).DiscretionaryAcl;
                    ManagementBaseObject[] dacl = new ManagementBaseObject[acl.Count];
                    for (int i = 0; i < acl.Count; i++)
                    {
                        CommonAce ace = (CommonAce)acl[i];
                        ManagementBaseObject trustee = new ManagementBaseObject();
                        byte[] sid = new byte[ace.SecurityIdentifier.BinaryLength];
                        ace.SecurityIdentifier.GetBinaryForm(sid, 0);
                        trustee["SID"] = sid;
                        dacl[i] = new ManagementBaseObject();
                        dacl[i]["AccessMask"] = (uint)ace.AccessMask;
                        dacl[i]["AceFlags"] = (uint)ace.AceFlags;
                        dacl[i]["AceType"] = (uint)ace.AceType;
                        dacl[i]["Trustee"] = trustee;
                    }
                    descriptor["DACL"] = dacl;
                }
                outParameters["Descriptor"] = descriptor;
            }
            else if (methodName == "SetSecurityDescriptor")
            {
                ManagementBaseObject[] dacl = (ManagementBaseObject[])((ManagementBaseObject)inParameters["Descriptor"])["DACL"];
                RawAcl acl = new RawAcl(GenericAcl.AclRevision, dacl.Length);
                for (int i = 0; i < dacl.Length; i++)
                {
                    ManagementBaseObject trustee = (ManagementBaseObject)dacl[i]["Trustee"];
                    AceQualifier qualifier = (uint)dacl[i]["AceType"] == 1 ? AceQualifier.AccessDenied : AceQualifier.AccessAllowed;
                    acl.InsertAce(i, new CommonAce((AceFlags)(uint)dacl[i]["AceFlags"], qualifier, (int)(uint)dacl[i]["AccessMask"],
                        new SecurityIdentifier((byte[])trustee["SID"], 0), false, null));
                }
                RawSecurityDescriptor descriptor = new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent, null, null, null, acl);
                security.SetValue((string)this["Name"], descriptor.GetSddlForm(AccessControlSections.Access));
            }
            else
            {
                throw new NotSupportedException(methodName);
            }
            return outParameters;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string className) : base(className)
        {
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(ClassName);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal readonly List<ManagementObject> Objects = new List<ManagementObject>();

        public int Count
        {
            get { return Objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return Objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        /// <summary>
        /// Only Win32_LogicalShareSecuritySetting and Win32_Account are known, the latter with just
        /// two accounts; any other class gives an empty collection where WMI would list its
        /// instances.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string className = Regex.Match(query, @"from\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            List<ManagementObject> instances = new List<ManagementObject>();
            if (className.Equals("Win32_LogicalShareSecuritySetting", StringComparison.OrdinalIgnoreCase))
            {
                RegistryKey shares = Registry.LocalMachine.OpenSubKey(ManagementObject.SharesKey);
                foreach (string shareName in shares == null ? new string[0] : shares.GetValueNames())
                {
                    ManagementObject share = new ManagementObject(className);
                    share["Name"] = shareName;
                    instances.Add(share);
                }
            }
            else if (className.Equals("Win32_Account", StringComparison.OrdinalIgnoreCase))
            {
                instances.Add(Account("Administrators", WellKnownSidType.BuiltinAdministratorsSid));
                instances.Add(Account("Everyone", WellKnownSidType.WorldSid));
            }

            // Each Name = '...' condition, joined by and, with EscapeWql's \\ and \' undone.
            ManagementObjectCollection result = new ManagementObjectCollection();
            foreach (ManagementObject instance in instances)
            {
                bool matches = true;
                // Every quoted equality must hold, whatever joins them, unlike WQL, which also
                // honours OR and other comparison operators.
                foreach (Match condition in Regex.Matches(query, @"(\w+)\s*=\s*'((?:\\.|[^'\\])*)'"))
                {
                    string value = Regex.Replace(condition.Groups[2].Value, @"\\(.)", "$1");
                    if (!string.Equals(instance[condition.Groups[1].Value] as string, value, StringComparison.OrdinalIgnoreCase))
                    {
                        matches = false;
                    }
                }
                if (matches)
                {
                    result.Objects.Add(instance);
                }
            }
            return result;
        }

        private static ManagementObject Account(string name, WellKnownSidType sidType)
        {
            ManagementObject account = new ManagementObject("Win32_Account");
            account["Name"] = name;
            account["Domain"] = Environment.MachineName;
            account["SID"] = new SecurityIdentifier(sidType, null).Value;
            return account;
        }
    }
}
