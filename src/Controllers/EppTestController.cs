using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using QAEppRegistrar.Models;

namespace QAEppRegistrar.Controllers;

/// <summary>
/// The EPP test page: one action for each of its buttons, all sent on the one connection the page keeps
/// </summary>
public class EppTestController : Controller
{
    private static EppClient client;

    /// <summary>
    /// Shows the form, its connection fields started from the default .QA configuration
    /// </summary>
    public IActionResult Index()
    {
        var config = EppClientConfig.GetDefaultQAConfig();
        return View(new EppTestViewModel { ServerUrl = config.ServerUrl, Port = config.Port, IsConnected = client != null });
    }

    /// <summary>
    /// Connects to the server of the connection fields and logs in, keeping the client for the next requests
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Connect(EppTestViewModel model)
    {
        client?.Dispose();
        client = new EppClient(model.ServerUrl, model.Port, model.ClientId, model.Password)
        {
            CertificatePath = model.CertificatePath
        };
        try
        {
            await client.ConnectAsync();
            model.Results = Describe(await client.LoginAsync(), null);
        }
        catch (Exception ex)
        {
            client.Dispose();
            client = null;
            model.Results = ex.Message;
        }
        return Page(model);
    }

    /// <summary>
    /// Logs out and disposes of the connection
    /// </summary>
    [HttpPost]
    public Task<IActionResult> Disconnect(EppTestViewModel model) => Send(model, async () =>
    {
        var response = await client.LogoutAsync();
        client.Dispose();
        client = null;
        return response;
    });

    /// <summary>
    /// Checks whether DomainName is available
    /// </summary>
    [HttpPost]
    public Task<IActionResult> CheckDomain(EppTestViewModel model) =>
        Send(model, () => client.CheckDomainAsync(model.DomainName), DescribeCheck, Valid("Domain name", model.DomainName));

    /// <summary>
    /// Checks whether each domain of MultipleDomains (one a line, or separated by commas) is available
    /// </summary>
    [HttpPost]
    public Task<IActionResult> CheckDomains(EppTestViewModel model)
    {
        var domains = (model.MultipleDomains ?? "").Split(new[] { ',', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        return Send(model, () => client.CheckDomainsAsync(domains), DescribeCheck, domains.Select(d => Valid("Domain name", d)).ToArray());
    }

    /// <summary>
    /// Creates the contact of the Contact fields
    /// </summary>
    [HttpPost]
    public Task<IActionResult> CreateContact(EppTestViewModel model) =>
        Send(model, () => client.CreateContactAsync(ContactOf(model)),
            r => $"Created contact: {EppUtils.GetCreatedContactId(r)}", ContactChecks(model));

    /// <summary>
    /// Looks up the contact ContactId, with AuthCode when given
    /// </summary>
    [HttpPost]
    public Task<IActionResult> ContactInfo(EppTestViewModel model) =>
        Send(model, () => client.GetContactInfoAsync(model.ContactId, model.AuthCode));

    /// <summary>
    /// Updates the contact ContactId with the Contact fields
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateContact(EppTestViewModel model) =>
        Send(model, () => client.UpdateContactAsync(model.ContactId, ContactOf(model)), null, ContactChecks(model));

    /// <summary>
    /// Deletes the contact ContactId
    /// </summary>
    [HttpPost]
    public Task<IActionResult> DeleteContact(EppTestViewModel model) =>
        Send(model, () => client.DeleteContactAsync(model.ContactId));

    /// <summary>
    /// Registers DomainName for Years, with the nameservers, contacts and eligibility fields
    /// </summary>
    [HttpPost]
    public Task<IActionResult> RegisterDomain(EppTestViewModel model)
    {
        var registration = new DomainRegistration
        {
            DomainName = model.DomainName,
            Years = model.Years,
            Nameservers = NameserversOf(model),
            RegistrantContact = model.RegistrantContact,
            AdminContact = model.AdminContact,
            TechContact = model.TechContact,
            BillingContact = model.BillingContact,
            EligibilityType = string.IsNullOrEmpty(model.EligibilityType) ? null : model.EligibilityType,
            EligibilityId = model.EligibilityId,
            RegistrantName = model.RegistrantName
        };
        return Send(model, () => client.RegisterDomainAsync(registration),
            r => $"Created: {EppUtils.GetDomainCreationDate(r)}, expires: {EppUtils.GetDomainExpirationDate(r)}",
            NameserverChecks(model).Append(Valid("Domain name", model.DomainName)).ToArray());
    }

    /// <summary>
    /// Looks up DomainName, with AuthCode when given
    /// </summary>
    [HttpPost]
    public Task<IActionResult> DomainInfo(EppTestViewModel model) =>
        Send(model, () => client.GetDomainInfoAsync(model.DomainName, model.AuthCode),
            r => EppHelper.ParseDomainInfoResponse(r).ToString(), Valid("Domain name", model.DomainName));

    /// <summary>
    /// Adds the nameservers NS1-NS4 to DomainName
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateNameservers(EppTestViewModel model) =>
        Send(model, () => client.UpdateDomainNameserversAsync(model.DomainName, NameserversOf(model)), null,
            NameserverChecks(model).Append(Valid("Domain name", model.DomainName)).ToArray());

    /// <summary>
    /// Changes DomainName's registrant and adds its admin, tech and billing contacts
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateContacts(EppTestViewModel model) =>
        Send(model, () => client.UpdateDomainContactsAsync(model.DomainName, model.RegistrantContact,
            model.AdminContact, model.TechContact, model.BillingContact), null, Valid("Domain name", model.DomainName));

    /// <summary>
    /// Renews DomainName by Years from its current expiry date, read with a domain info first
    /// </summary>
    [HttpPost]
    public Task<IActionResult> RenewDomain(EppTestViewModel model) => Send(model, async () =>
    {
        var info = await client.GetDomainInfoAsync(model.DomainName);
        var expiry = EppHelper.ParseDomainInfoResponse(info).ExpirationDate;
        return expiry == null ? info : await client.RenewDomainAsync(model.DomainName, expiry.Value, model.Years);
    }, r => $"Expires: {EppUtils.GetDomainExpirationDate(r)}", Valid("Domain name", model.DomainName));

    /// <summary>
    /// Requests the transfer of DomainName with AuthCode
    /// </summary>
    [HttpPost]
    public Task<IActionResult> TransferDomain(EppTestViewModel model) =>
        Send(model, () => client.TransferDomainAsync(model.DomainName, model.AuthCode), null, Valid("Domain name", model.DomainName));

    /// <summary>
    /// Queries the transfer of DomainName
    /// </summary>
    [HttpPost]
    public Task<IActionResult> QueryTransfer(EppTestViewModel model) =>
        Send(model, () => client.QueryDomainTransferAsync(model.DomainName, model.AuthCode), null, Valid("Domain name", model.DomainName));

    /// <summary>
    /// Cancels the transfer of DomainName
    /// </summary>
    [HttpPost]
    public Task<IActionResult> CancelTransfer(EppTestViewModel model) =>
        Send(model, () => client.CancelDomainTransferAsync(model.DomainName, model.AuthCode), null, Valid("Domain name", model.DomainName));

    /// <summary>
    /// Deletes DomainName
    /// </summary>
    [HttpPost]
    public Task<IActionResult> DeleteDomain(EppTestViewModel model) =>
        Send(model, () => client.DeleteDomainAsync(model.DomainName), null, Valid("Domain name", model.DomainName));

    /// <summary>
    /// Checks whether the host Hostname exists
    /// </summary>
    [HttpPost]
    public Task<IActionResult> CheckHost(EppTestViewModel model) =>
        Send(model, () => client.CheckHostAsync(model.Hostname), DescribeCheck, Valid("Host name", model.Hostname));

    /// <summary>
    /// Looks up the host Hostname
    /// </summary>
    [HttpPost]
    public Task<IActionResult> HostInfo(EppTestViewModel model) =>
        Send(model, () => client.GetHostInfoAsync(model.Hostname), null, Valid("Host name", model.Hostname));

    /// <summary>
    /// Creates the host Hostname with the address HostIP, or with each of its addresses separated by commas
    /// </summary>
    [HttpPost]
    public Task<IActionResult> CreateHost(EppTestViewModel model)
    {
        var addresses = (model.HostIP ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return Send(model, () => addresses.Count > 1
            ? client.CreateHostAsync(model.Hostname, addresses)
            : client.CreateHostAsync(model.Hostname, model.HostIP), null, Valid("Host name", model.Hostname));
    }

    /// <summary>
    /// Changes the host Hostname's address HostIP to NewHostIP
    /// </summary>
    [HttpPost]
    public Task<IActionResult> UpdateHost(EppTestViewModel model) =>
        Send(model, () => client.UpdateHostAsync(model.Hostname, model.NewHostIP, model.HostIP), null, Valid("Host name", model.Hostname));

    /// <summary>
    /// Deletes the host Hostname
    /// </summary>
    [HttpPost]
    public Task<IActionResult> DeleteHost(EppTestViewModel model) =>
        Send(model, () => client.DeleteHostAsync(model.Hostname), null, Valid("Host name", model.Hostname));

    /// <summary>
    /// Reads the next poll message, putting its id into MessageId
    /// </summary>
    [HttpPost]
    public Task<IActionResult> Poll(EppTestViewModel model) => Send(model, () => client.PollMessagesAsync(), r =>
    {
        model.MessageId = EppUtils.GetPollMessageId(r);
        return $"Messages: {EppUtils.GetPollMessageCount(r)}, next id: {model.MessageId}";
    });

    /// <summary>
    /// Acknowledges the poll message MessageId
    /// </summary>
    [HttpPost]
    public Task<IActionResult> AcknowledgePoll(EppTestViewModel model) =>
        Send(model, () => client.AcknowledgePollAsync(model.MessageId));

    /// <summary>
    /// Reads the registrar's account balance
    /// </summary>
    [HttpPost]
    public Task<IActionResult> CheckBalance(EppTestViewModel model) =>
        Send(model, () => client.CheckBalanceAsync());

    private async Task<IActionResult> Send(EppTestViewModel model, Func<Task<XDocument>> command,
        Func<XDocument, string> details = null, params string[] fieldErrors)
    {
        var refused = string.Join(Environment.NewLine, fieldErrors.Where(e => e != null));
        try
        {
            if (client == null)
                model.Results = "Not connected: connect first.";
            else if (refused != "")
                model.Results = refused;
            else
            {
                var response = await command();
                model.Results = Describe(response, details);
            }
        }
        catch (Exception ex)
        {
            model.Results = ex.Message;
        }
        return Page(model);
    }

    private static string Describe(XDocument response, Func<XDocument, string> details)
    {
        var text = new StringBuilder().AppendLine(EppHelper.ParseEppResponse(response).ToString());
        if (!EppUtils.IsSuccess(response))
            text.AppendLine(EppHelper.ExtractErrorDetails(response));
        if (details != null)
            text.AppendLine(details(response));
        return text.AppendLine().Append(EppHelper.FormatXml(response.ToString())).ToString();
    }

    private IActionResult Page(EppTestViewModel model)
    {
        model.IsConnected = client != null;
        return View("Index", model);
    }

    private static string DescribeCheck(XDocument response) =>
        string.Join(Environment.NewLine, EppHelper.ParseDomainCheckResponse(response));

    private static ContactInfo ContactOf(EppTestViewModel model) => new ContactInfo
    {
        Id = model.ContactId,
        Name = model.ContactName,
        Organization = model.ContactOrg,
        Email = model.ContactEmail,
        Phone = model.ContactPhone,
        Street1 = model.ContactStreet1,
        Street2 = model.ContactStreet2,
        City = model.ContactCity,
        PostalCode = model.ContactPostalCode,
        CountryCode = model.ContactCountry
    };

    private static List<string> NameserversOf(EppTestViewModel model) =>
        new[] { model.NS1, model.NS2, model.NS3, model.NS4 }.Where(ns => !string.IsNullOrEmpty(ns)).ToList();

    private static IEnumerable<string> NameserverChecks(EppTestViewModel model) =>
        NameserversOf(model).Select(ns => Valid("Nameserver", ns));

    private static string[] ContactChecks(EppTestViewModel model) => new[]
    {
        EppHelper.IsValidEmail(model.ContactEmail) ? null : $"Contact email is not valid: '{model.ContactEmail}'.",
        EppHelper.IsValidPhoneNumber(model.ContactPhone) ? null : $"Contact phone is not valid: '{model.ContactPhone}' (international format, such as +974.12345678)."
    };

    private static string Valid(string field, string name) =>
        EppHelper.IsValidDomainName(name) ? null : $"{field} is not valid: '{name}'.";
}
