/*
 * Tests the text lookups behind the menu and notices: built-in resource strings, overrides from
 * the registry, and the "||" marker that becomes a line break. It also tests the per-kind
 * notification icons. The resolver is built with or without a registry to show which source wins.
 */
using System.Windows.Forms;
using Xunit;

namespace GalneTia.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void MenuInfoLabelShowsItsResourceText()
        {
            using (var menu = new NotificationMenuStrip())
            {
                // Setting the property fills item 14 with a label prefix, while the getter returns
                // only the value.
                menu.InfoSignatureDbVersion = "123 (456)";

                Assert.Equal("Signature DB version: 123 (456)", menu.Items[14].Text);
                Assert.Equal("123 (456)", menu.InfoSignatureDbVersion);
                Assert.Equal("Update", menu.Items[3].Text);
            }
        }

        [Fact]
        public void ResolverReadsEmbeddedTextAndBreaksLines()
        {
            var resources = new StringResourceResolver(null);

            Assert.Equal("Update on the way", resources["UpdateOnTheWay"]);
            // Get with true uses the built-in text and turns "||" into CRLF; NullableGet returns
            // the raw text.
            Assert.Equal("This machine is isolated\r\nby your administrator", resources.Get("RemediationIsolateMachine", true));
            Assert.Equal("This machine is isolated||by your administrator", resources.NullableGet("RemediationIsolateMachine"));
            // A name with no text gives null.
            Assert.Null(resources.NullableGet("C:\\eicar.com"));
        }

        [Fact]
        public void RegistryTextOverridesTheBuiltInText()
        {
            // Registry values named epui.res.<name> override the built-in text.
            TestEnvironment.Registry("epui.res.MenuUpdate", "Refresh||now", "epui.res.Empty", "");
            using (var registry = new NotificationRegistry())
            {
                var resources = new StringResourceResolver(registry);

                Assert.Equal("Refresh\r\nnow", resources["MenuUpdate"]);
                // Get with true skips the registry override and returns the built-in text.
                Assert.Equal("Update", resources.Get("MenuUpdate", true));
                // An empty override with no built-in text gives null.
                Assert.Null(resources.NullableGet("Empty"));
            }
        }

        [Fact]
        public void NotificationIconHasAnImageForEachKindOnly()
        {
            Assert.NotNull(NotificationIcon.Get(NotificationType.KnownMalware));
            Assert.NotNull(NotificationIcon.Get(NotificationType.UnknownMalware));
            Assert.Null(NotificationIcon.Get(NotificationType.None));
            // Only the two malware kinds have images; None, 5 and -1 return null rather than
            // throwing.
            Assert.Null(NotificationIcon.Get((NotificationType)5));
            Assert.Null(NotificationIcon.Get((NotificationType)(-1)));
        }
    }
}
