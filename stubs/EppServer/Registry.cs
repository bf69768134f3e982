// Part of the stand-in for the .QA registry's EPP server (see README.md): the registry's objects, in
// memory, and its answer to each command that EppClient sends, as RFC 5730-5733 describe them.
using System.Globalization;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace QAEppRegistrar.Stubs;

/// <summary>
/// The state of one EPP connection: the registrar logged in on it, and whether it has logged out
/// </summary>
public class EppSession
{
    /// <summary>
    /// The client id logged in, or null before login
    /// </summary>
    public string ClientId { get; set; }

    /// <summary>
    /// Whether the client logged out, so that the connection is to be closed
    /// </summary>
    public bool Ended { get; set; }
}

/// <summary>
/// The stand-in registry: contacts, domains, hosts, transfers, poll messages and balances, in memory.
/// Commands are handled one at a time (the server locks it), so the command's session and clTRID are kept in fields.
/// </summary>
public class Registry
{
    private const string EppNs = "urn:ietf:params:xml:ns:epp-1.0";
    private const string DomainNs = "urn:ietf:params:xml:ns:domain-1.0";
    private const string ContactNs = "urn:ietf:params:xml:ns:contact-1.0";
    private const string HostNs = "urn:ietf:params:xml:ns:host-1.0";
    private const string KvNs = "urn:X-ar:params:xml:ns:kv-1.0";
    private const string ArextNs = "urn:X-ar:params:xml:ns:arext-1.0";
    private const string RegistrarNs = "urn:X-ar:params:xml:ns:registrar-1.0";

    private static readonly string[] EligibilityTypes = { "Trade License", "ISP", "Individual", "Government", "Organization" };

    /// <summary>
    /// The order of an update's parts in the domain, contact and host schemas; a server that checks the schema refuses another
    /// </summary>
    private static readonly string[] UpdateOrder = { "name", "id", "add", "rem", "chg" };

    private static readonly Dictionary<int, string> ResultMessages = new()
    {
        [1000] = "Command completed successfully",
        [1001] = "Command completed successfully; action pending",
        [1300] = "Command completed successfully; no messages",
        [1301] = "Command completed successfully; ack to dequeue",
        [1500] = "Command completed successfully; ending session",
        [2001] = "Command syntax error",
        [2002] = "Command use error",
        [2004] = "Parameter value range error",
        [2101] = "Unimplemented command",
        [2104] = "Billing failure",
        [2106] = "Object is not eligible for transfer",
        [2200] = "Authentication error",
        [2201] = "Authorization error",
        [2202] = "Invalid authorization information",
        [2300] = "Object pending transfer",
        [2301] = "Object not pending transfer",
        [2302] = "Object exists",
        [2303] = "Object does not exist",
        [2305] = "Object association prohibits operation",
        [2306] = "Parameter value policy error",
        [2400] = "Command failed"
    };

    private class Contact
    {
        public string Id, Roid, Sponsor, Creator, AuthCode;
        public DateTime Created;
        public DateTime? Updated;
        public Dictionary<string, XElement> Fields = new();
    }

    private class Domain
    {
        public string Name, Roid, Sponsor, Creator, AuthCode, Registrant;
        public DateTime Created, Expires;
        public DateTime? Updated;
        public List<(string Type, string Id)> Contacts = new();
        public List<string> Nameservers = new();
        public Dictionary<string, string> QaItems = new();
        public Transfer Transfer;
    }

    private class Transfer
    {
        public string Status, RequestedBy, LosingRegistrar;
        public DateTime Requested, ActionDate;
    }

    private class Host
    {
        public string Name, Roid, Sponsor, Creator;
        public DateTime Created;
        public DateTime? Updated;
        public List<(string Ip, string Address)> Addresses = new();
    }

    private record Message(string Id, string Registrar, DateTime Queued, string Text, string ResData);

    private readonly StandInSettings settings;
    private readonly Dictionary<string, decimal> balances;
    private readonly Dictionary<string, Contact> contacts = new();
    private readonly Dictionary<string, Domain> domains = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Host> hosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Message> messages = new();
    private int serial;
    private EppSession session;
    private string clTRID;

    /// <summary>
    /// Creates an empty registry with the registrar accounts and prices of the settings
    /// </summary>
    public Registry(StandInSettings settings)
    {
        this.settings = settings;
        balances = settings.Registrars.ToDictionary(r => r.ClientId, r => r.Balance);
    }

    /// <summary>
    /// The greeting sent when a client connects
    /// </summary>
    public string Greeting() => $"""
        <?xml version="1.0" encoding="UTF-8" standalone="no"?>
        <epp xmlns="{EppNs}">
            <greeting>
                <svID>QAEppRegistrar stand-in of the .QA registry</svID>
                <svDate>{Time(DateTime.UtcNow)}</svDate>
                <svcMenu>
                    <version>1.0</version>
                    <lang>en</lang>
                    <objURI>{ContactNs}</objURI>
                    <objURI>{HostNs}</objURI>
                    <objURI>{DomainNs}</objURI>
                    <svcExtension>
                        <extURI>{ArextNs}</extURI>
                        <extURI>{KvNs}</extURI>
                    </svcExtension>
                </svcMenu>
                <dcp>
                    <access><all/></access>
                    <statement>
                        <purpose><admin/><prov/></purpose>
                        <recipient><ours/></recipient>
                        <retention><stated/></retention>
                    </statement>
                </dcp>
            </greeting>
        </epp>
        """;

    /// <summary>
    /// Carries out one EPP command of a session and returns the response
    /// </summary>
    public string Handle(EppSession session, string request)
    {
        this.session = session;
        clTRID = null;
        try
        {
            var root = XDocument.Parse(request).Root;
            var command = root.Element(XName.Get("command", EppNs))
                ?? root.Element(XName.Get("extension", EppNs))?.Element(XName.Get("command", ArextNs));
            clTRID = Value(command, "clTRID");
            var action = command.Elements().First();
            var target = action.Elements().FirstOrDefault();
            if (action.Name.LocalName == "login")
                return Login(action);
            if (session.ClientId == null)
                return Reply(2002);
            if (action.Name.LocalName == "update" && !InSchemaOrder(target))
                return Reply(2001);

            return (action.Name.LocalName, target?.Name.NamespaceName) switch
            {
                ("logout", _) => Logout(),
                ("poll", _) => Poll(action),
                ("check", DomainNs) => Check(target, "domain", DomainNs, name => !domains.ContainsKey(name)),
                ("create", DomainNs) => CreateDomain(target, command.Element(XName.Get("extension", EppNs))),
                ("info", DomainNs) => DomainInfo(target),
                ("update", DomainNs) => UpdateDomain(target),
                ("renew", DomainNs) => RenewDomain(target),
                ("transfer", DomainNs) => TransferDomain(target, action.Attribute("op")?.Value),
                ("delete", DomainNs) => DeleteDomain(target),
                ("create", ContactNs) => CreateContact(target),
                ("info", ContactNs) => ContactInfo(target),
                ("update", ContactNs) => UpdateContact(target),
                ("delete", ContactNs) => DeleteContact(target),
                ("check", HostNs) => Check(target, "host", HostNs, name => !hosts.ContainsKey(name)),
                ("create", HostNs) => CreateHost(target),
                ("info", HostNs) => HostInfo(target),
                ("update", HostNs) => UpdateHost(target),
                ("delete", HostNs) => DeleteHost(target),
                ("info", RegistrarNs) => Balance(),
                _ => Reply(2101)
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Command refused: {ex.Message}");
            // Apart from the order of update parts, no schema is checked here, unlike an EPP
            // server, which refuses with 2001 any command that does not validate; a command that
            // lacks an element gets 2001 here only through the exception it throws.
            return Reply(ex is XmlException or NullReferenceException or ArgumentException or InvalidOperationException or FormatException ? 2001 : 2400);
        }
    }

    /// <summary>
    /// Only clID and pw are read; the version, language, object and extension lists and any newPW
    /// of an EPP login are neither checked nor acted on, so a password change never takes effect in
    /// this stub.
    /// </summary>
    private string Login(XElement login)
    {
        if (session.ClientId != null)
            return Reply(2002);

        var account = settings.Registrars.FirstOrDefault(r => r.ClientId == Value(login, "clID"));
        if (account == null || account.Password != Value(login, "pw"))
            return Reply(2200);

        session.ClientId = account.ClientId;
        return Reply(1000);
    }

    private string Logout()
    {
        session.Ended = true;
        return Reply(1500);
    }

    private string Check(XElement check, string prefix, string ns, Func<string, bool> available)
    {
        var results = Children(check, "name").Select(name => available(name.Value)
            ? $"""<{prefix}:cd><{prefix}:name avail="1">{Esc(name.Value)}</{prefix}:name></{prefix}:cd>"""
            : $"""<{prefix}:cd><{prefix}:name avail="0">{Esc(name.Value)}</{prefix}:name><{prefix}:reason>In use</{prefix}:reason></{prefix}:cd>""");
        return Reply(1000, $"""<{prefix}:chkData xmlns:{prefix}="{ns}">{string.Concat(results)}</{prefix}:chkData>""");
    }

    /// <summary>
    /// Nothing is required beyond the id, although EPP requires postalInfo, email and authInfo in a
    /// contact create; a create without them succeeds here, and a missing authInfo leaves AuthCode
    /// null.
    /// </summary>
    private string CreateContact(XElement create)
    {
        var id = Value(create, "id");
        if (contacts.ContainsKey(id))
            return Reply(2302);

        var contact = new Contact
        {
            Id = id, Roid = $"C{++serial}-QA", Sponsor = session.ClientId, Creator = session.ClientId,
            Created = DateTime.UtcNow, AuthCode = Value(Child(create, "authInfo"), "pw")
        };
        KeepFields(contact, create);
        contacts[id] = contact;
        return Reply(1000, $"""
            <contact:creData xmlns:contact="{ContactNs}">
                <contact:id>{Esc(id)}</contact:id>
                <contact:crDate>{Time(contact.Created)}</contact:crDate>
            </contact:creData>
            """);
    }

    private string ContactInfo(XElement info)
    {
        if (!contacts.TryGetValue(Value(info, "id"), out var contact))
            return Reply(2303);

        return Reply(1000, $"""
            <contact:infData xmlns:contact="{ContactNs}">
                <contact:id>{Esc(contact.Id)}</contact:id>
                <contact:roid>{contact.Roid}</contact:roid>
                <contact:status s="ok"/>
                {string.Concat(contact.Fields.Values.Select(f => f.ToString(SaveOptions.DisableFormatting)))}
                <contact:clID>{Esc(contact.Sponsor)}</contact:clID>
                <contact:crID>{Esc(contact.Creator)}</contact:crID>
                <contact:crDate>{Time(contact.Created)}</contact:crDate>{Optional("contact:upDate", contact.Updated)}{SponsorAuthInfo("contact", contact.Sponsor, contact.AuthCode)}
            </contact:infData>
            """);
    }

    private string UpdateContact(XElement update)
    {
        if (!contacts.TryGetValue(Value(update, "id"), out var contact))
            return Reply(2303);
        if (contact.Sponsor != session.ClientId)
            return Reply(2201);

        // Only chg is acted on; the add and rem parts that EPP allows for contact statuses are
        // accepted and ignored.
        var change = Child(update, "chg");
        if (change != null)
            KeepFields(contact, change);
        contact.Updated = DateTime.UtcNow;
        return Reply(1000);
    }

    private string DeleteContact(XElement delete)
    {
        var id = Value(delete, "id");
        if (!contacts.TryGetValue(id, out var contact))
            return Reply(2303);
        if (contact.Sponsor != session.ClientId)
            return Reply(2201);
        if (domains.Values.Any(d => d.Registrant == id || d.Contacts.Any(c => c.Id == id)))
            return Reply(2305);

        contacts.Remove(id);
        return Reply(1000);
    }

    private string CreateDomain(XElement create, XElement extension)
    {
        var name = Value(create, "name");
        if (domains.ContainsKey(name))
            return Reply(2302);

        var domain = new Domain
        {
            Name = name, Roid = $"D{++serial}-QA", Sponsor = session.ClientId, Creator = session.ClientId,
            Registrant = Value(create, "registrant"), Created = DateTime.UtcNow,
            AuthCode = Value(Child(create, "authInfo"), "pw"),
            Contacts = ContactsOf(create),
            Nameservers = create.Descendants().Where(e => e.Name.LocalName == "hostObj").Select(e => e.Value).ToList(),
            QaItems = extension?.Descendants().Where(e => e.Name.LocalName == "kvlist" && e.Attribute("name")?.Value == "qa")
                .Elements().ToDictionary(e => e.Attribute("key").Value, e => e.Value) ?? new()
        };
        // Registrant and contacts must exist, but nameservers are stored as given, unlike EPP,
        // where each hostObj names a known host object.
        if (!contacts.ContainsKey(domain.Registrant) || domain.Contacts.Any(c => !contacts.ContainsKey(c.Id)))
            return Reply(2303);
        if (domain.QaItems.TryGetValue("eligibilityType", out var type) && !EligibilityTypes.Contains(type))
            return Reply(2306);

        var years = Years(create);
        var refusal = Charge(years);
        if (refusal != 0)
            return Reply(refusal);

        domain.Expires = domain.Created.AddYears(years);
        domains[name] = domain;
        return Reply(1000, $"""
            <domain:creData xmlns:domain="{DomainNs}">
                <domain:name>{Esc(name)}</domain:name>
                <domain:crDate>{Time(domain.Created)}</domain:crDate>
                <domain:exDate>{Time(domain.Expires)}</domain:exDate>
            </domain:creData>
            """);
    }

    private string DomainInfo(XElement info)
    {
        if (!domains.TryGetValue(Value(info, "name"), out var domain))
            return Reply(2303);

        var nameservers = domain.Nameservers.Count == 0 ? ""
            : $"<domain:ns>{string.Concat(domain.Nameservers.Select(ns => $"<domain:hostObj>{Esc(ns)}</domain:hostObj>"))}</domain:ns>";
        var qaItems = domain.QaItems.Count == 0 ? ""
            : $"""<kv:infData xmlns:kv="{KvNs}"><kv:kvlist name="qa">{string.Concat(domain.QaItems.Select(i => $"""<kv:item key="{Esc(i.Key)}">{Esc(i.Value)}</kv:item>"""))}</kv:kvlist></kv:infData>""";
        return Reply(1000, $"""
            <domain:infData xmlns:domain="{DomainNs}">
                <domain:name>{Esc(domain.Name)}</domain:name>
                <domain:roid>{domain.Roid}</domain:roid>
                <domain:status s="{(domain.Transfer?.Status == "pending" ? "pendingTransfer" : "ok")}"/>
                <domain:registrant>{Esc(domain.Registrant)}</domain:registrant>
                {string.Concat(domain.Contacts.Select(c => $"""<domain:contact type="{Esc(c.Type)}">{Esc(c.Id)}</domain:contact>"""))}
                {nameservers}
                <domain:clID>{Esc(domain.Sponsor)}</domain:clID>
                <domain:crID>{Esc(domain.Creator)}</domain:crID>
                <domain:crDate>{Time(domain.Created)}</domain:crDate>{Optional("domain:upDate", domain.Updated)}
                <domain:exDate>{Time(domain.Expires)}</domain:exDate>{SponsorAuthInfo("domain", domain.Sponsor, domain.AuthCode)}
            </domain:infData>
            """, extension: qaItems);
    }

    private string UpdateDomain(XElement update)
    {
        if (!domains.TryGetValue(Value(update, "name"), out var domain))
            return Reply(2303);
        if (domain.Sponsor != session.ClientId)
            return Reply(2201);

        var add = Child(update, "add");
        var remove = Child(update, "rem");
        // The registrant is the only chg part read here; an authInfo change and status add and
        // rem, which EPP allows in a domain update, are ignored, and added nameservers are not
        // checked against the hosts.
        var registrant = Child(update, "chg") is { } change && Value(change, "registrant") is { Length: > 0 } id ? id : null;
        var added = add == null ? new() : ContactsOf(add);
        if (added.Any(c => !contacts.ContainsKey(c.Id)) || (registrant != null && !contacts.ContainsKey(registrant)))
            return Reply(2303);

        foreach (var ns in NameserversOf(remove))
            domain.Nameservers.RemoveAll(n => string.Equals(n, ns, StringComparison.OrdinalIgnoreCase));
        domain.Nameservers.AddRange(NameserversOf(add).Where(ns => !domain.Nameservers.Contains(ns, StringComparer.OrdinalIgnoreCase)));
        if (remove != null)
            domain.Contacts.RemoveAll(ContactsOf(remove).Contains);
        domain.Contacts.AddRange(added.Where(c => !domain.Contacts.Contains(c)));
        domain.Registrant = registrant ?? domain.Registrant;
        domain.Updated = DateTime.UtcNow;
        return Reply(1000);
    }

    private string RenewDomain(XElement renew)
    {
        if (!domains.TryGetValue(Value(renew, "name"), out var domain))
            return Reply(2303);
        if (domain.Sponsor != session.ClientId)
            return Reply(2201);
        if (Value(renew, "curExpDate") != domain.Expires.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            return Reply(2306);

        var years = Years(renew);
        var refusal = Charge(years);
        if (refusal != 0)
            return Reply(refusal);

        domain.Expires = domain.Expires.AddYears(years);
        return Reply(1000, $"""
            <domain:renData xmlns:domain="{DomainNs}">
                <domain:name>{Esc(domain.Name)}</domain:name>
                <domain:exDate>{Time(domain.Expires)}</domain:exDate>
            </domain:renData>
            """);
    }

    private string TransferDomain(XElement transfer, string op)
    {
        if (!domains.TryGetValue(Value(transfer, "name"), out var domain))
            return Reply(2303);

        var me = session.ClientId;
        var authCode = transfer.Descendants().FirstOrDefault(e => e.Name.LocalName == "pw")?.Value;
        switch (op)
        {
            case "request":
                if (domain.Sponsor == me)
                    return Reply(2106);
                if (domain.Transfer?.Status == "pending")
                    return Reply(2300);
                if (authCode != domain.AuthCode)
                    return Reply(2202);

                domain.Transfer = new Transfer
                {
                    Status = "pending", RequestedBy = me, LosingRegistrar = domain.Sponsor,
                    Requested = DateTime.UtcNow, ActionDate = DateTime.UtcNow.AddDays(5)
                };
                messages.Add(new Message((++serial).ToString(), domain.Sponsor, DateTime.UtcNow,
                    $"Transfer of {domain.Name} requested by {me}.", TransferData(domain)));
                return Reply(1001, TransferData(domain));
            case "query":
                if (domain.Transfer == null)
                    return Reply(2301);
                if (me != domain.Sponsor && me != domain.Transfer.RequestedBy && authCode != domain.AuthCode)
                    return Reply(2201);
                return Reply(1000, TransferData(domain));
            case "cancel":
                if (domain.Transfer?.Status != "pending")
                    return Reply(2301);
                if (me != domain.Transfer.RequestedBy)
                    return Reply(2201);

                domain.Transfer.Status = "clientCancelled";
                domain.Transfer.ActionDate = DateTime.UtcNow;
                return Reply(1000, TransferData(domain));
            // Only request, query and cancel are served; approve and reject, which EPP defines for
            // the sponsoring registrar, get 2101 here, so a pending transfer never completes and
            // the sponsor never changes.
            default:
                return Reply(2101);
        }
    }

    private string DeleteDomain(XElement delete)
    {
        if (!domains.TryGetValue(Value(delete, "name"), out var domain))
            return Reply(2303);
        if (domain.Sponsor != session.ClientId)
            return Reply(2201);

        domains.Remove(domain.Name);
        return Reply(1000);
    }

    private string CreateHost(XElement create)
    {
        var name = Value(create, "name");
        if (hosts.ContainsKey(name))
            return Reply(2302);

        var host = new Host
        {
            Name = name, Roid = $"H{++serial}-QA", Sponsor = session.ClientId, Creator = session.ClientId,
            Created = DateTime.UtcNow, Addresses = AddressesOf(create)
        };
        hosts[name] = host;
        return Reply(1000, $"""
            <host:creData xmlns:host="{HostNs}">
                <host:name>{Esc(name)}</host:name>
                <host:crDate>{Time(host.Created)}</host:crDate>
            </host:creData>
            """);
    }

    private string HostInfo(XElement info)
    {
        if (!hosts.TryGetValue(Value(info, "name"), out var host))
            return Reply(2303);

        return Reply(1000, $"""
            <host:infData xmlns:host="{HostNs}">
                <host:name>{Esc(host.Name)}</host:name>
                <host:roid>{host.Roid}</host:roid>
                <host:status s="ok"/>
                {string.Concat(host.Addresses.Select(a => $"""<host:addr ip="{Esc(a.Ip)}">{Esc(a.Address)}</host:addr>"""))}
                <host:clID>{Esc(host.Sponsor)}</host:clID>
                <host:crID>{Esc(host.Creator)}</host:crID>
                <host:crDate>{Time(host.Created)}</host:crDate>{Optional("host:upDate", host.Updated)}
            </host:infData>
            """);
    }

    private string UpdateHost(XElement update)
    {
        if (!hosts.TryGetValue(Value(update, "name"), out var host))
            return Reply(2303);
        if (host.Sponsor != session.ClientId)
            return Reply(2201);

        // Only addresses change; a chg with a new host name and status add and rem, which EPP
        // allows in a host update, are ignored.
        foreach (var removed in AddressesOf(Child(update, "rem")))
            host.Addresses.RemoveAll(a => a.Address == removed.Address);
        host.Addresses.AddRange(AddressesOf(Child(update, "add")));
        host.Updated = DateTime.UtcNow;
        return Reply(1000);
    }

    private string DeleteHost(XElement delete)
    {
        if (!hosts.TryGetValue(Value(delete, "name"), out var host))
            return Reply(2303);
        if (host.Sponsor != session.ClientId)
            return Reply(2201);
        if (domains.Values.Any(d => d.Nameservers.Contains(host.Name, StringComparer.OrdinalIgnoreCase)))
            return Reply(2305);

        hosts.Remove(host.Name);
        return Reply(1000);
    }

    private string Poll(XElement poll)
    {
        var mine = messages.Where(m => m.Registrar == session.ClientId).ToList();
        if (poll.Attribute("op")?.Value == "ack")
        {
            var acknowledged = mine.FirstOrDefault(m => m.Id == poll.Attribute("msgID")?.Value);
            if (acknowledged == null)
                return Reply(2303);

            messages.Remove(acknowledged);
            return Reply(1000, msgQ: $"""<msgQ count="{mine.Count - 1}" id="{acknowledged.Id}"/>""");
        }

        if (mine.Count == 0)
            return Reply(1300);

        var oldest = mine[0];
        return Reply(1301, oldest.ResData, $"""
            <msgQ count="{mine.Count}" id="{oldest.Id}">
                <qDate>{Time(oldest.Queued)}</qDate>
                <msg>{Esc(oldest.Text)}</msg>
            </msgQ>
            """);
    }

    private string Balance()
    {
        var account = settings.Registrars.First(r => r.ClientId == session.ClientId);
        return Reply(1000, $"""
            <registrar:infData xmlns:registrar="{RegistrarNs}">
                <registrar:id>{Esc(account.ClientId)}</registrar:id>
                <registrar:name>{Esc(account.Name)}</registrar:name>
                <registrar:balance>{balances[account.ClientId].ToString("0.00", CultureInfo.InvariantCulture)}</registrar:balance>
            </registrar:infData>
            """);
    }

    private int Charge(int years)
    {
        if (years is < 1 or > 10)
            return 2004;

        var price = settings.PricePerYear * years;
        if (balances[session.ClientId] < price)
            return 2104;

        balances[session.ClientId] -= price;
        return 0;
    }

    private string TransferData(Domain domain) => $"""
        <domain:trnData xmlns:domain="{DomainNs}">
            <domain:name>{Esc(domain.Name)}</domain:name>
            <domain:trStatus>{domain.Transfer.Status}</domain:trStatus>
            <domain:reID>{Esc(domain.Transfer.RequestedBy)}</domain:reID>
            <domain:reDate>{Time(domain.Transfer.Requested)}</domain:reDate>
            <domain:acID>{Esc(domain.Transfer.LosingRegistrar)}</domain:acID>
            <domain:acDate>{Time(domain.Transfer.ActionDate)}</domain:acDate>
        </domain:trnData>
        """;

    private string Reply(int code, string resData = "", string msgQ = "", string extension = "") => $"""
        <?xml version="1.0" encoding="UTF-8" standalone="no"?>
        <epp xmlns="{EppNs}">
            <response>
                <result code="{code}">
                    <msg>{ResultMessages[code]}</msg>
                </result>{msgQ}{(resData == "" ? "" : $"<resData>{resData}</resData>")}{(extension == "" ? "" : $"<extension>{extension}</extension>")}
                <trID>{(clTRID == null ? "" : $"<clTRID>{Esc(clTRID)}</clTRID>")}
                    <svTRID>QA-{++serial}</svTRID>
                </trID>
            </response>
        </epp>
        """;

    private string SponsorAuthInfo(string prefix, string sponsor, string authCode) => sponsor != session.ClientId ? ""
        : $"<{prefix}:authInfo><{prefix}:pw>{Esc(authCode)}</{prefix}:pw></{prefix}:authInfo>";

    private static void KeepFields(Contact contact, XElement source)
    {
        foreach (var field in source.Elements().Where(e => e.Name.LocalName is "postalInfo" or "voice" or "fax" or "email"))
        {
            var kept = new XElement(field);
            kept.SetAttributeValue(XNamespace.Xmlns + "contact", ContactNs);
            contact.Fields[field.Name.LocalName + field.Attribute("type")?.Value] = kept;
        }
    }

    private static List<(string Type, string Id)> ContactsOf(XElement parent) => Children(parent, "contact")
        .Where(c => c.Value != "").Select(c => (c.Attribute("type")?.Value, c.Value)).ToList();

    private static IEnumerable<string> NameserversOf(XElement part) =>
        part?.Descendants().Where(e => e.Name.LocalName == "hostObj").Select(e => e.Value) ?? Enumerable.Empty<string>();

    private static List<(string Ip, string Address)> AddressesOf(XElement parent) =>
        parent == null ? new() : Children(parent, "addr").Select(a => (a.Attribute("ip")?.Value ?? "v4", a.Value)).ToList();

    /// <summary>
    /// The period's unit attribute is ignored, so a period in months, which EPP allows beside
    /// years, is charged and added as that many years.
    /// </summary>
    private static int Years(XElement command) => int.Parse(Value(command, "period") ?? "1", CultureInfo.InvariantCulture);

    private static bool InSchemaOrder(XElement update)
    {
        var positions = update.Elements().Select(e => Array.IndexOf(UpdateOrder, e.Name.LocalName)).ToList();
        return positions.SequenceEqual(positions.Order());
    }

    private static IEnumerable<XElement> Children(XElement parent, string localName) =>
        parent.Elements().Where(e => e.Name.LocalName == localName);

    private static XElement Child(XElement parent, string localName) => Children(parent, localName).FirstOrDefault();

    private static string Value(XElement parent, string localName) => parent == null ? null : Child(parent, localName)?.Value;

    private static string Optional(string element, DateTime? time) => time == null ? "" : $"<{element}>{Time(time.Value)}</{element}>";

    private static string Time(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss.f'Z'", CultureInfo.InvariantCulture);

    private static string Esc(string value) => SecurityElement.Escape(value);
}
