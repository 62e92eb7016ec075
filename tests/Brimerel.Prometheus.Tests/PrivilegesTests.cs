/*
 * Tests PrivilegesConverter round trips between role containers and text in two forms. Under the
 * invariant culture the text holds the current role, then one numbered triple per role. Under a
 * named culture it is a readable list with arrows and dates. The Container helper builds the input
 * for both forms, ParseItem is checked alone against rejected input, and a last test covers the
 * licence folder list and account lookup.
 */
using System;
using System.Globalization;
using Brimerel.Prometheus.Privileges;
using Brimerel.Prometheus.Security;
using Xunit;

namespace Brimerel.Prometheus.Tests
{
    public class PrivilegesTests
    {
        private static RoleItemContainer Container(params RoleItem[] items)
        {
            // The padded current role shows that conversion trims it: both round trips read back
            // "Service" without the spaces.
            RoleItemContainer container = new RoleItemContainer { CurrentRole = " Service " };
            foreach (RoleItem item in items)
                container.Add(item);
            return container;
        }

        [Fact]
        public void RolesToInvariantTextAndBack()
        {
            PrivilegesConverter converter = new PrivilegesConverter();
            RoleItemContainer container = Container(new RoleItem("Service", DateTime.Now.AddHours(1)),
                new RoleItem("Calibrate", DateTime.MaxValue), new RoleItem("Expired", DateTime.Now.AddHours(-1)));
            string text = (string)converter.ConvertTo(null, CultureInfo.InvariantCulture, container, typeof(string));
            // Each role is written as 1, the name and its remaining seconds. MaxValue becomes -1,
            // an expired role 0, and a role an hour ahead 3600 or 3599, depending on time passed
            // since creation. Default is appended with -1 even though the container never held it.
            Assert.Matches(@"^Service;1,Service,(3599|3600);1,Calibrate,-1;1,Expired,0;1,Default,-1$", text);

            RoleItemContainer back = (RoleItemContainer)converter.ConvertFrom(null, CultureInfo.InvariantCulture, text);
            Assert.Equal("Service", back.CurrentRole);
            Assert.Equal(new[] { "Service", "Calibrate", "Expired", "Default" }, back.Keys);
            Assert.InRange(back["Service"], DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(61));
            // Lookups ignore case, as "calibrate" here and "EXPIRED" below show.
            Assert.Equal(DateTime.MaxValue, back["calibrate"]);
            Assert.Equal(DateTime.MaxValue, back["Default"]);

            RoleItem item;
            Assert.True(back.TryGetValue("EXPIRED", out item));
            Assert.Equal("Expired", item.Privilege);
            Assert.False(back.TryGetValue("Other", out item));
            Assert.Null(item);
            Assert.Equal(4, back.ToRoleItemArray().Length);
        }

        [Fact]
        public void RolesToNamedCultureText()
        {
            CultureInfo culture = new CultureInfo("en-US");
            PrivilegesConverter converter = new PrivilegesConverter { FormattingString = "yyyy-MM-dd HH:mm" };
            DateTime timeout = new DateTime(2027, 1, 1, 12, 0, 0);
            RoleItemContainer container = Container(new RoleItem("Service", DateTime.Now.AddYears(40)),
                new RoleItem("Calibrate", timeout.AddHours(4.5)), new RoleItem("Default", DateTime.Now.AddDays(1)),
                new RoleItem("Old", DateTime.Now.AddDays(-1)), new RoleItem("Forever", DateTime.MaxValue));
            string text = (string)converter.ConvertTo(null, culture, container, typeof(string));
            // Only Service and Calibrate appear in the text. Service, forty years out, is written
            // as unlimited under its display name "Service Engineer".
            Assert.Equal("Service, Service Engineer -> unlimited, Calibrate -> " + timeout.ToString("yyyy-MM-dd HH:mm", culture), text);
            RoleItemContainer back = (RoleItemContainer)converter.ConvertFrom(null, culture, text);
            Assert.Equal("Service", back.CurrentRole);
            Assert.Equal(new[] { "Service", "Calibrate" }, back.Keys);
            Assert.Equal(DateTime.MaxValue, back["Service"]);
            Assert.Equal(timeout, back["Calibrate"]);
            // An empty container still converts, and the text parses back with Service as the
            // current role.
            object onlyDefaults = converter.ConvertTo(null, culture, Container(), typeof(string));
            Assert.Equal("Service", ((RoleItemContainer)converter.ConvertFrom(null, culture, onlyDefaults)).CurrentRole);
            // An unsupported target type yields null, while a source that is not a role container
            // throws.
            Assert.Null(converter.ConvertTo(null, culture, container, typeof(int)));
            Assert.Throws<ArgumentException>(() => converter.ConvertTo(null, culture, "text", typeof(string)));
        }

        [Fact]
        public void RolesFromNamedCultureText()
        {
            CultureInfo culture = new CultureInfo("en-US");
            RoleItemContainer container = (RoleItemContainer)new PrivilegesConverter().ConvertFrom(null, culture,
                "Service, Service Engineer -> Friday, December 25, 2026, Custom \u2192 unlimited");
            Assert.Equal("Service", container.CurrentRole);
            Assert.Equal(new DateTime(2026, 12, 25), container["Service"]);
            Assert.Equal(DateTime.MaxValue, container["Custom"]);

            // A bare current role is kept exactly as written. Whitespace alone gives an empty
            // container, and an entry without an arrow throws.
            Assert.Equal("Standard User", ((RoleItemContainer)new PrivilegesConverter().ConvertFrom(null, culture, "Standard User")).CurrentRole);
            Assert.Empty((RoleItemContainer)new PrivilegesConverter().ConvertFrom(null, culture, " "));
            Assert.Throws<ArgumentException>(() => new PrivilegesConverter().ConvertFrom(null, culture, "Service, Custom"));
        }

        [Theory]
        [InlineData("1,Service")]
        [InlineData("2,Service,10")]
        [InlineData("1,Service,soon")]
        public void InvariantItemErrors(string text)
        {
            // Each case breaks one rule: a missing seconds field, a leading field other than 1,
            // and seconds that are not a number.
            Assert.Throws<ArgumentException>(() => PrivilegesConverter.ParseItem(text, CultureInfo.InvariantCulture, DateTime.Now));
        }

        [Fact]
        public void NamedCultureItemErrors()
        {
            CultureInfo culture = new CultureInfo("en-US");
            Assert.Throws<ArgumentException>(() => PrivilegesConverter.ParseItem("Service until tomorrow", culture, DateTime.Now));
            Assert.Throws<ArgumentException>(() => PrivilegesConverter.ParseItem("Service -> tomorrow", culture, DateTime.Now));
            // With an explicit date format the date parses, and the display name "Standard User"
            // maps back to the Default privilege.
            RoleItem item = PrivilegesConverter.ParseItem("Standard User \u2192 2026-01-02", culture, DateTime.Now, "yyyy-MM-dd");
            Assert.Equal("Default", item.Privilege);
            Assert.Equal(new DateTime(2026, 1, 2), item.Timeout);
        }

        [Fact]
        public void LicenceFilesAndAccounts()
        {
            Assert.Equal(new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) }, StandardPlaces.LicenseFiles);
            // The Everyone account resolves to S-1-1-0, and an unknown name gives null rather than
            // an exception.
            Assert.Equal("S-1-1-0", Identifier.Get("Everyone").Value);
            Assert.Null(Identifier.Get("NoSuchAccount"));
        }
    }
}
