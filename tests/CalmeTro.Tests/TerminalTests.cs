/*
 * Checks the terminal list and status lookups on TestApp's account. One test goes through the
 * shared main window's Refresh button. The others use a psConnectCloudAPI of their own, so host
 * name and API key can be changed without touching the window's settings.
 */
using System.Linq;
using CalmeTro;
using Xunit;

namespace CalmeTro.Tests
{
    public class TerminalTests
    {
        [Fact]
        public void RefreshFillsTheChooserWithTheAccountsTerminals()
        {
            Form1 form = TestApp.Form;
            string[] aItems = null;
            string szChosen = null;
            TestApp.OnUI(() =>
            {
                // Clearing first means the items read back are only those the refresh put there,
                // not any left from the window's start.
                form.cbTerminals.Items.Clear();
                form.btnRefresh.PerformClick();
                aItems = form.cbTerminals.Items.Cast<object>().Select(o => o.ToString()).ToArray();
                // A selected item that is not a Terminal, or no selection at all, leaves szChosen
                // null.
                szChosen = (form.cbTerminals.SelectedItem as Terminal)?.tid;
            });

            Assert.Equal(new[] { "Counter(22160001)", "Bar(22160002)" }, aItems);
            // This matches the TerminalId "22160001" that TestApp.Start put in the settings.
            Assert.Equal("22160001", szChosen);
        }

        [Fact]
        public void AWrongAPIKeyGivesTheServicesMessageAndNoTerminals()
        {
            // Only the key differs from TestApp's account, so the authorization error comes from
            // the key alone.
            psConnectCloudAPI api = TestApp.Api("wrong");
            api.UpdatePDQList += (sender, e) => { };

            PDQListArgs list = api.UpdateTerminalsList();

            Assert.Equal("authorization", list.error.title);
            Assert.Equal(new[] { "Till name or API key not valid" }, list.error.ErrorMessage);
            Assert.True(list.error.bShowOnScreen);
            Assert.Empty(list.terminalList.terminals);
        }

        [Fact]
        public void AHostWithNoAccountGivesAnErrorAndNoTerminals()
        {
            psConnectCloudAPI api = TestApp.Api();
            // With an unknown host name, the list gives a connection error, and a status lookup
            // carries the 404 in its single error text.
            api.hostName = "nosuch";

            PDQListArgs list = api.UpdateTerminalsList();

            Assert.Equal("Failed to connect to Seltelix", list.error.title);
            Assert.True(list.error.bShowOnScreen);
            Assert.Empty(list.terminalList.terminals);
            Assert.Contains("(404)", api.GetTerminalStatus("22160002").error.Single());
        }

        [Fact]
        public void TerminalStatusGivesTheStatusOrTheError()
        {
            psConnectCloudAPI api = TestApp.Api();

            Terminal known = api.GetTerminalStatus("22160002");
            Assert.Equal(Terminal_Status.AVAILABLE, known.status);
            Assert.Equal(Currency.EUR, known.currency);
            Assert.Empty(known.error);

            // An unknown terminal id comes back as an error list with one message, not as an
            // exception.
            Assert.Equal(new[] { "Terminal nope not found" }, api.GetTerminalStatus("nope").error);

            // An empty host name still yields exactly one error entry.
            api.hostName = "";
            Assert.Single(api.GetTerminalStatus("22160002").error);
        }
    }
}
