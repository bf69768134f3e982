using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using QAEppRegistrar.Controllers;
using QAEppRegistrar.Models;
using QAEppRegistrar.Stubs;

namespace QAEppRegistrar.Tests;

/// <summary>
/// Starts the registry stand-in once, at any free port, for the page's tests
/// </summary>
public class StandInFixture : IDisposable
{
    /// <summary>
    /// The settings from appsettings.json are kept except the port, which is left at 0 for the
    /// server to choose; Form reads the chosen port back from Server.Port.
    /// </summary>
    public StandInSettings Settings { get; } = StandInSettings.Load() with { Port = 0 };
    public StandInCertificates Certificates { get; }
    public EppServer Server { get; }

    public StandInFixture()
    {
        // Certificates come first because the server is built from them; Ensure makes them when
        // the folder lacks any of the three files and otherwise reuses them.
        Certificates = StandInCertificates.Ensure(Path.Combine(StandInSettings.ProjectFolder, Settings.CertificateFolder));
        Server = new EppServer(Settings, Certificates);
        Server.Start();
    }

    public void Dispose() => Server.Dispose();
}

/// <summary>
/// The page keeps one connection for all its requests, so its tests run one after another
/// </summary>
[CollectionDefinition("page")]
public class PageCollection : ICollectionFixture<StandInFixture>;

/// <summary>
/// Each job of the page, pressed as its button does, against the stand-in
/// </summary>
[Collection("page")]
public class PageTests(StandInFixture standIn)
{
    private readonly EppTestController page = new();

    private EppTestViewModel Form(int registrar) => new()
    {
        ServerUrl = "localhost",
        Port = standIn.Server.Port,
        ClientId = standIn.Settings.Registrars[registrar].ClientId,
        Password = standIn.Settings.Registrars[registrar].Password,
        CertificatePath = standIn.Certificates.ClientCertificatePath,
        ContactName = "Test Contact", ContactEmail = "contact@example.qa", ContactPhone = "+974.44556677",
        ContactStreet1 = "Street 1", ContactCity = "Doha", ContactCountry = "QA"
    };

    /// <summary>
    /// The action must return a view whose model is the very form passed in, so Results and any
    /// state the action set, such as IsConnected or MessageId, are read from that form afterwards.
    /// </summary>
    private static async Task<string> Press(Func<EppTestViewModel, Task<IActionResult>> button, EppTestViewModel form)
    {
        var view = Assert.IsType<ViewResult>(await button(form));
        Assert.Same(form, view.Model);
        return form.Results;
    }

    /// <summary>
    /// Logs in as the registrar, then creates one contact and makes it the contact, registrant and
    /// tech contact, the state most domain jobs start from.
    /// </summary>
    private async Task<EppTestViewModel> ConnectWithContact(int registrar, string contactId)
    {
        var form = Form(registrar);
        Assert.Contains("Code: 1000", await Press(page.Connect, form));
        Assert.True(form.IsConnected);
        form.ContactId = form.RegistrantContact = form.TechContact = contactId;
        Assert.Contains($"Created contact: {contactId}", await Press(page.CreateContact, form));
        return form;
    }

    /// <summary>
    /// Takes the text after the first ':pw&gt;' up to the last '&lt;/' on that line, such as a
    /// domain or contact auth code; with no match it gives an empty string.
    /// </summary>
    private static string AuthCode(string results) => Regex.Match(results, ":pw>(.*)</").Groups[1].Value;

    /// <summary>
    /// decimal.Parse throws when no balance element is present, which fails the test.
    /// </summary>
    private static decimal Balance(string results) =>
        decimal.Parse(Regex.Match(results, "<registrar:balance>(.*)</registrar:balance>").Groups[1].Value);

    [Fact]
    public async Task DomainFromCheckToDelete()
    {
        var form = await ConnectWithContact(0, "life-1");
        form.DomainName = "life.qa";
        Assert.Contains("life.qa: Available", await Press(page.CheckDomain, form));
        var balance = Balance(await Press(page.CheckBalance, form));

        // A 2-year registration must move the expiry two years ahead and take 2 × PricePerYear
        // from the balance; with a price of 10, for example, the balance falls by 20.
        form.Years = 2;
        form.NS1 = "ns1.life.qa";
        form.EligibilityType = "Individual";
        form.EligibilityId = "28463400001";
        form.RegistrantName = "Test Contact";
        Assert.Contains($"expires: {DateTime.Now.AddYears(2):d}", await Press(page.RegisterDomain, form));
        Assert.Equal(balance - 2 * standIn.Settings.PricePerYear, Balance(await Press(page.CheckBalance, form)));

        // Once registered, life.qa shows as in use in the multi-name check, while a name that was
        // never registered stays available.
        form.MultipleDomains = "life.qa, other-life.qa";
        var checks = await Press(page.CheckDomains, form);
        Assert.Contains("life.qa: Not Available (In use)", checks);
        Assert.Contains("other-life.qa: Available", checks);

        form.NS2 = "ns2.life.qa";
        Assert.Contains("Code: 1000", await Press(page.UpdateNameservers, form));
        // A second connection with the same login uses the library directly to add ns3 and remove
        // ns1. Together with ns2 from the page's update, the domain should then list ns2 and ns3.
        using (var library = new EppClient("localhost", standIn.Server.Port, form.ClientId, form.Password) { CertificatePath = form.CertificatePath })
        {
            await library.ConnectAsync();
            await library.LoginAsync();
            var swap = await library.UpdateDomainNameserversAsync("life.qa", new List<string> { "ns3.life.qa" }, new List<string> { "ns1.life.qa" });
            Assert.Equal("1000", EppUtils.GetResultCode(swap));
        }
        // A second contact becomes the admin contact; the info check below confirms it along with
        // the eligibility type saved at registration.
        form.ContactId = form.AdminContact = "life-2";
        Assert.Contains("Created contact: life-2", await Press(page.CreateContact, form));
        Assert.Contains("Code: 1000", await Press(page.UpdateContacts, form));
        var info = await Press(page.DomainInfo, form);
        Assert.Contains("Nameservers: ns2.life.qa, ns3.life.qa", info);
        Assert.Contains("""<domain:contact type="admin">life-2</domain:contact>""", info);
        Assert.Contains("""<kv:item key="eligibilityType">Individual</kv:item>""", info);

        form.Years = 1;
        // Renewing for 1 year after a 2-year registration puts the expiry three years from now.
        Assert.Contains($"Expires: {DateTime.Now.AddYears(3):d}", await Press(page.RenewDomain, form));
        Assert.Contains("Code: 1000", await Press(page.DeleteDomain, form));
        Assert.Contains("life.qa: Available", await Press(page.CheckDomain, form));
        // 1500 is the EPP code for a logout that ends the session.
        Assert.Contains("Code: 1500", await Press(page.Disconnect, form));
        Assert.False(form.IsConnected);
    }

    [Fact]
    public async Task ContactFromCreateToDelete()
    {
        var form = await ConnectWithContact(0, "contact-1");
        var info = await Press(page.ContactInfo, form);
        // The creation time is turned into Unix seconds, and neither that second nor the one
        // before may appear in the auth code.
        var created = DateTimeOffset.Parse(Regex.Match(info, "<contact:crDate>(.*)</").Groups[1].Value).ToUnixTimeSeconds();
        Assert.All(new[] { created, created - 1 }, second => Assert.DoesNotContain($"{second}", AuthCode(info)));
        form.ContactCity = "Lusail";
        Assert.Contains("Code: 1000", await Press(page.UpdateContact, form));
        Assert.Contains("<contact:city>Lusail</contact:city>", await Press(page.ContactInfo, form));
        Assert.Contains("Code: 1000", await Press(page.DeleteContact, form));
        // 2303 is the EPP code for an object that does not exist, so the contact is gone after the
        // delete.
        Assert.Contains("Code: 2303", await Press(page.ContactInfo, form));
    }

    [Fact]
    public async Task HostFromCheckToDelete()
    {
        var form = Form(0);
        await Press(page.Connect, form);
        form.Hostname = "ns1.host.qa";
        form.HostIP = "192.0.2.1";
        Assert.Contains("ns1.host.qa: Available", await Press(page.CheckHost, form));
        Assert.Contains("Code: 1000", await Press(page.CreateHost, form));
        form.NewHostIP = "192.0.2.10";
        Assert.Contains("Code: 1000", await Press(page.UpdateHost, form));
        var info = await Press(page.HostInfo, form);
        Assert.Contains("""<host:addr ip="v4">192.0.2.10</host:addr>""", info);
        // The old address must be absent after the update, so the new address replaces it rather
        // than being added.
        Assert.DoesNotContain(">192.0.2.1<", info);
        Assert.Contains("Code: 1000", await Press(page.DeleteHost, form));
        Assert.Contains("ns1.host.qa: Available", await Press(page.CheckHost, form));

        form.Hostname = "ns2.host.qa";
        // A comma-separated list may mix IPv4 and IPv6 addresses; the v6 one comes back with
        // ip="v6".
        form.HostIP = "192.0.2.2, 2001:db8::2";
        Assert.Contains("Code: 1000", await Press(page.CreateHost, form));
        Assert.Contains("""<host:addr ip="v6">2001:db8::2</host:addr>""", await Press(page.HostInfo, form));
    }

    [Fact]
    public async Task TransferWithItsPollMessage()
    {
        var form = await ConnectWithContact(0, "move-1");
        form.DomainName = "move.qa";
        Assert.Contains("Code: 1000", await Press(page.RegisterDomain, form));
        var authCode = AuthCode(await Press(page.DomainInfo, form));

        var gaining = Form(1);
        gaining.DomainName = "move.qa";
        await Press(page.Connect, gaining);
        gaining.AuthCode = "wrong";
        // 2202 is EPP's authorization error: the transfer is refused with a wrong auth code.
        Assert.Contains("Code: 2202", await Press(page.TransferDomain, gaining));
        gaining.AuthCode = authCode;
        // 1001 means the action is pending, so the transfer stays open until it is cancelled
        // below.
        Assert.Contains("Code: 1001", await Press(page.TransferDomain, gaining));
        Assert.Contains("<domain:trStatus>pending</domain:trStatus>", await Press(page.QueryTransfer, gaining));
        Assert.Contains("<domain:trStatus>clientCancelled</domain:trStatus>", await Press(page.CancelTransfer, gaining));

        // The first registrar's form connects again before polling. Its one message is
        // acknowledged with the MessageId the poll set, after which 1300 reports an empty queue.
        await Press(page.Connect, form);
        Assert.Contains("Messages: 1", await Press(page.Poll, form));
        Assert.NotNull(form.MessageId);
        Assert.Contains("Code: 1000", await Press(page.AcknowledgePoll, form));
        Assert.Contains("Code: 1300", await Press(page.Poll, form));
    }

    [Fact]
    public async Task PageRefusesWithoutConnectionOrWithABadField()
    {
        var form = Form(0);
        await Press(page.Disconnect, form);
        form.DomainName = "refused.qa";
        // The form is disconnected first, so Results holds only the refusal message and nothing
        // else.
        Assert.Equal("Not connected: connect first.", await Press(page.CheckDomain, form));

        await Press(page.Connect, form);
        form.ContactId = "refused-1";
        form.ContactEmail = "not-an-address";
        // The email is refused before any command is sent, and the message quotes the bad value.
        Assert.Equal("Contact email is not valid: 'not-an-address'.", await Press(page.CreateContact, form));
        form.ContactEmail = "contact@example.qa";
        Assert.Contains("Created contact: refused-1", await Press(page.CreateContact, form));
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var form = Form(1);
        form.Password = "wrong";
        // 2200 is EPP's authentication error, and the form stays disconnected after the failed
        // login.
        Assert.Contains("Login failed with code: 2200", await Press(page.Connect, form));
        Assert.False(form.IsConnected);
    }
}
