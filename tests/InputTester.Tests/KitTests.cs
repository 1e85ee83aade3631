/*
 * Checks SiteLinks and MachineInfo: which machine fields reach a link query and in what form, how
 * a readable model and display name are chosen from firmware strings, and how Collect fills those
 * fields from the registry.
 */
using LanmeLio.Kit;
using Microsoft.Win32;
using Xunit;

namespace LanmeLio.InputTester.Tests
{
    public class KitTests
    {
        /// <summary>
        /// This runs once before any test, and its app name and version become the app and v
        /// parameters that end every link.
        /// </summary>
        static KitTests() { AppInfo.Init("Tester", "input", "1.0"); }

        [Fact]
        public void LinksCarryThePageTheQueryAndOnlyTheKnownMachineParts()
        {
            MachineInfo lenovo = new MachineInfo { Manufacturer = "LENOVO", Model = "20T6S0ED00", ProductVersion = "ThinkPad E14 Gen 2" };
            // The raw model code is left out for the readable ProductVersion, an all-capitals
            // maker is recased and a company suffix dropped, empty fields add no parameter, and
            // values are percent-escaped, spaces as %20 and & as %26.
            Assert.Equal("https://lanmelio.com/keyboard?maker=Lenovo&model=ThinkPad%20E14%20Gen%202&app=input&v=1.0",
                         SiteLinks.Go("keyboard", SiteLinks.Machine(lenovo)));
            Assert.Equal("https://lanmelio.com/touchpad?model=XPS%2013&app=input&v=1.0",
                         SiteLinks.Go("touchpad", SiteLinks.Machine(new MachineInfo { Model = "XPS 13" })));
            Assert.Equal("https://lanmelio.com/keyboard?maker=Dell&app=input&v=1.0",
                         SiteLinks.Go("keyboard", SiteLinks.Machine(new MachineInfo { Manufacturer = "Dell Inc." })));
            Assert.Equal("https://lanmelio.com/mouse?app=input&v=1.0", SiteLinks.Go("mouse", SiteLinks.Machine(new MachineInfo())));
            Assert.Equal("type=a%26b", SiteLinks.P("type", "a&b"));
        }

        [Fact]
        public void TheModelIsNamedInWords()
        {
            // In these cases FriendlyModel takes ProductVersion, then Family when ProductVersion
            // is a bare version such as 1.0, then Model; DisplayName prefixes the maker unless the
            // model already starts with it, and an empty machine gives This PC.
            MachineInfo code = new MachineInfo { Manufacturer = "LENOVO", Model = "20T6S0ED00", Family = "ThinkPad E14 Gen 2", ProductVersion = "ThinkPad E14 Gen 2" };
            Assert.Equal("ThinkPad E14 Gen 2", code.FriendlyModel);
            Assert.Equal("Lenovo ThinkPad E14 Gen 2", code.DisplayName);
            MachineInfo familyOnly = new MachineInfo { Manufacturer = "LENOVO", Model = "81YH", Family = "IdeaPad 5 14IIL05", ProductVersion = "1.0" };
            Assert.Equal("IdeaPad 5 14IIL05", familyOnly.FriendlyModel);
            MachineInfo plain = new MachineInfo { Manufacturer = "HP", Model = "HP Pavilion Laptop 15-eh1xxx", ProductVersion = "Type1ProductConfigId" };
            Assert.Equal("HP Pavilion Laptop 15-eh1xxx", plain.FriendlyModel);
            Assert.Equal("HP Pavilion Laptop 15-eh1xxx", plain.DisplayName);
            Assert.Equal("", new MachineInfo().FriendlyModel);
            Assert.Equal("This PC", new MachineInfo().DisplayName);
        }

        [Fact]
        public void CollectReadsTheRegistry()
        {
            const string Bios = @"HARDWARE\DESCRIPTION\System\BIOS";
            // A machine's own key is never overwritten or deleted: only one the test creates.
            using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(Bios))
                if (existing != null)
                {
                    // Where the BIOS key already exists, only the trimmed manufacturer is compared
                    // and the test stops.
                    Assert.Equal(existing.GetValue("SystemManufacturer", "").ToString().Trim(), MachineInfo.Collect().Manufacturer);
                    return;
                }
            // Otherwise a key is created with three values that Collect must read back as
            // Manufacturer, Model and ProductCode, with Family empty; the finally block removes
            // that key even when an assertion fails.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Bios))
            {
                k.SetValue("SystemManufacturer", "Dell Inc.");
                k.SetValue("SystemProductName", "Latitude 5420");
                k.SetValue("SystemSKU", "0A5C");
            }
            try
            {
                MachineInfo m = MachineInfo.Collect();
                Assert.Equal("Dell Inc.", m.Manufacturer);
                Assert.Equal("Latitude 5420", m.Model);
                Assert.Equal("0A5C", m.ProductCode);
                Assert.Equal("", m.Family);
                Assert.Equal("Dell Latitude 5420", m.DisplayName);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Bios);
            }
        }
    }
}
