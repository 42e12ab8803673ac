/*
 * Runs Program's entry point, its two checker methods and its sharing methods against a registry
 * of the tests' own, then reads back the keys where the System.Management stub records shares and
 * their SDDL. All three tests use that same registry, so keys one test creates can still be there
 * when another runs. Checkers that show a message are run on their own thread, and
 * CloseTheMessageOf polls Application.OpenForms for the form and closes it on that form's thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Shared;
using Xunit;

namespace SharedFolder.Tests
{
    // The tests share one registry of their own, so they stay in this one class.
    public class ProgramTests
    {
        private const string SharesKey = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares";

        static ProgramTests()
        {
            // Mono keeps its registry in the folder this variable names, so a random, empty temp
            // folder takes the place of the machine's registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        [Fact]
        public void MainListsFrameworksAndSharesZippyDocWithFullControl()
        {
            RegistryKey ndp = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP");
            ndp.CreateSubKey(@"v4\Full").SetValue("Version", "4.8.04084");
            ndp.CreateSubKey("v3.5").SetValue("Version", "3.5.30729.4926");
            ndp.CreateSubKey(@"v3.5\1033").SetValue("Version", "3.5.30729.4926");
            // With Excel.Application\CLSID present, OfficeChecker shows no form (the second test
            // checks this), so Main has no message waiting to be closed.
            Registry.ClassesRoot.CreateSubKey(@"Excel.Application\CLSID");
            StringWriter output = new StringWriter();
            // One line of input is ready for Main to read, so a read from the console does not
            // wait.
            Console.SetIn(new StringReader(Environment.NewLine));
            Console.SetOut(output);

            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });

            Assert.Contains("full  4.8.04084", output.ToString(), StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("3.5.30729.4926", output.ToString());
            RegistryKey shares = Registry.LocalMachine.OpenSubKey(SharesKey);
            string[] share = (string[])shares.GetValue("ZippyDoc");
            Assert.EndsWith("ZippyDoc", share[0]);
            Assert.Contains("Remark=This is a share folder.", share);
            // Only the DACL is stored: FA is full file access, BA the built-in Administrators and
            // WD Everyone, the two accounts the stub's searcher returns.
            Assert.Equal("D:(A;;FA;;;BA)(A;;FA;;;WD)", shares.OpenSubKey("Security").GetValue("ZippyDoc"));
        }

        [Fact]
        public void ChecksShowTheirMessagesOnlyWhenSomethingIsMissing()
        {
            // The key may be left over from the first test; passing false lets the delete pass
            // quietly when it is absent.
            Registry.ClassesRoot.DeleteSubKeyTree("Excel.Application", false);
            CloseTheMessageOf(new Thread(Program.OfficeChecker));
            RegistryKey ndp = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP");
            ndp.CreateSubKey(@"CDF\v4.0");
            // A new line of input is set because a reader given earlier may already be used up.
            Console.SetIn(new StringReader(Environment.NewLine));
            CloseTheMessageOf(new Thread(Program.DotNetChecker));
            // Removed so the key does not carry over into other tests that use this registry.
            ndp.DeleteSubKeyTree("CDF");

            Registry.ClassesRoot.CreateSubKey(@"Excel.Application\CLSID");
            Thread checker = new Thread(Program.OfficeChecker);
            checker.Start();
            // True within ten seconds means the checker ended with no form left open to close.
            Assert.True(checker.Join(10000));
            Assert.Empty(Application.OpenForms);
        }

        [Fact]
        public void SharingKeepsTheFirstPathAndGrantsOnlyRecordedShares()
        {
            // The quote in the name has to survive the WQL escaping and the stub's unescaping, or
            // the share would not be found later.
            Program.ShareFolder("/first/Zip'Doc", "Zip'Doc", "first");
            // The stub answers a second Create with return value 22; Assert.Throws needs exactly
            // System.Exception, not a subclass.
            Assert.Throws<Exception>(() => Program.ShareFolder("/second/Zip'Doc", "Zip'Doc", "second"));
            string securityBefore = SecurityValues();
            // Granting on an unrecorded share must leave every Security value as it was.
            Program.AddPermissions("NoSuchShare", Environment.MachineName, "Everyone");
            Assert.Equal(securityBefore, SecurityValues());

            Program.AddPermissions("Zip'Doc", Environment.MachineName, "Everyone");

            RegistryKey shares = Registry.LocalMachine.OpenSubKey(SharesKey);
            Assert.Equal("Path=/first/Zip'Doc", ((string[])shares.GetValue("Zip'Doc"))[0]);
            Assert.Equal("D:(A;;FA;;;WD)", shares.OpenSubKey("Security").GetValue("Zip'Doc"));
        }

        private static void CloseTheMessageOf(Thread checker)
        {
            checker.Start();
            Form box = null;
            // Polls up to 200 times at 50 ms, about ten seconds, for the checker's message form.
            for (int i = 0; i < 200 && box == null; i++)
            {
                Thread.Sleep(50);
                box = Application.OpenForms.Cast<Form>().FirstOrDefault();
            }
            Assert.NotNull(box);
            // Close is run through Invoke so it happens on the thread that owns the form.
            box.Invoke(new Action(box.Close));
            Assert.True(checker.Join(10000));
        }

        private static string SecurityValues()
        {
            RegistryKey security = Registry.LocalMachine.OpenSubKey(SharesKey + @"\Security");
            // Every value is joined as name=SDDL pairs, so two snapshots compare as one string.
            return string.Join(";", security.GetValueNames().Select(name => name + "=" + security.GetValue(name)));
        }
    }
}
