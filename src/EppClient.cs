/*
 * Speaks a registry provisioning protocol over a TLS connection. ConnectAsync opens TCP,
 * negotiates TLS 1.2 with an optional client certificate from CertificatePath, and consumes the
 * server greeting. LoginAsync then sends the credentials and, on result code 1000, unlocks every
 * other command. Each public command method checks the login flag, asks a private Generate*Xml
 * builder for a complete XML request with a fresh client transaction ID, passes it to
 * SendCommandAsync, and parses the reply into an XDocument without inspecting its result code.
 * SendCommandAsync writes one length-prefixed frame and reads exactly one back, so requests and
 * replies are paired purely by order, and Dispose logs out if needed before closing the stream and
 * socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security;
using System.Xml.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;

namespace QAEppRegistrar
{
    /// <summary>
    /// Holds one connection and at most one session; its state moves from unconnected to connected
    /// through ConnectAsync, to logged in through LoginAsync, and back through LogoutAsync or
    /// Dispose.
    /// </summary>
    public class EppClient : IDisposable
    {
        /// <summary>
        /// Created afresh on every ConnectAsync call; Dispose closes it and sets it back to null.
        /// </summary>
        private TcpClient tcpClient;
        /// <summary>
        /// Wraps the TcpClient's network stream and carries every frame in both directions; both
        /// framing methods throw InvalidOperationException while it is null, that is, before
        /// ConnectAsync has created it.
        /// </summary>
        private SslStream sslStream;
        /// <summary>
        /// Used for the TCP connect and also as the host name the server certificate is checked
        /// against during the TLS handshake.
        /// </summary>
        private string serverUrl;
        private int port;
        /// <summary>
        /// Sent in the login command and again as the registrar name in the balance request.
        /// </summary>
        private string clientId;
        /// <summary>
        /// Sent only inside the login command, escaped like every other inserted value.
        /// </summary>
        private string password;
        /// <summary>
        /// Set only after the TLS handshake succeeds; LoginAsync refuses to run until it is true.
        /// </summary>
        private bool isConnected;
        /// <summary>
        /// Set by a 1000 result in LoginAsync and cleared by LogoutAsync or Dispose; EnsureLoggedIn
        /// checks it before every other command.
        /// </summary>
        private bool isLoggedIn;

        /// <summary>
        /// Path to a certificate file for TLS client authentication, read only inside ConnectAsync,
        /// so it must be set before connecting; a blank or missing path means no client certificate
        /// is offered.
        /// </summary>
        public string CertificatePath { get; set; }
        /// <summary>
        /// Changing ServerUrl or Port after connecting affects only the next ConnectAsync; the open
        /// connection keeps its original endpoint.
        /// </summary>
        public string ServerUrl { get => serverUrl; set => serverUrl = value; }
        public int Port { get => port; set => port = value; }
        /// <summary>
        /// ClientId and Password are read when the login request is built, and ClientId again when
        /// the balance request is built, so changes made between those calls take effect at the
        /// next one.
        /// </summary>
        public string ClientId { get => clientId; set => clientId = value; }
        public string Password { get => password; set => password = value; }

        /// <summary>
        /// Port 700 is the port assigned to this protocol over TCP; the credentials start empty and
        /// must be filled in through ClientId and Password before LoginAsync.
        /// </summary>
        public EppClient()
        {
            serverUrl = "epp-ote.registry.qa";
            port = 700;
            clientId = "";
            password = "";
        }

        /// <summary>
        /// Nothing is validated here; bad values surface later in ConnectAsync or in the login XML,
        /// where Esc turns a null credential into an empty element.
        /// </summary>
        public EppClient(string serverUrl, int port, string clientId, string password)
        {
            this.serverUrl = serverUrl;
            this.port = port;
            this.clientId = clientId;
            this.password = password;
        }

        /// <summary>
        /// Returns true on success. Every failure (name resolution, TCP connect, handshake,
        /// certificate rejection or an unreadable greeting) is rethrown as a plain Exception whose
        /// message carries the inner message and whose InnerException keeps the original, so false
        /// is never returned.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            try
            {
                tcpClient = new TcpClient();
                await tcpClient.ConnectAsync(serverUrl, port);
                
                // Passing false for leaveInnerStreamOpen means that closing the SslStream also
                // closes the underlying network stream. The two callbacks decide whether to accept
                // the server certificate and which client certificate, if any, to present.
                sslStream = new SslStream(tcpClient.GetStream(), false, 
                    new RemoteCertificateValidationCallback(ValidateServerCertificate),
                    new LocalCertificateSelectionCallback(SelectLocalCertificate));
                
                // Restricts the handshake to TLS 1.2 and turns off revocation checking; the server
                // certificate must match the host name passed here, and SelectLocalCertificate
                // picks from the collection that LoadClientCertificates returns.
                await sslStream.AuthenticateAsClientAsync(serverUrl, LoadClientCertificates(), 
                    System.Security.Authentication.SslProtocols.Tls12, false);
                
                // The server speaks first with a greeting frame, and it is read and discarded
                // right after this flag is set. That keeps the stream aligned, so the first
                // SendCommandAsync reads the reply to its own command and not the greeting.
                isConnected = true;
                
                // Read the greeting
                await ReadEppMessageAsync();
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to connect to EPP server: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Requires ConnectAsync first but does not check for an existing session, so a second call
        /// simply sends another login. The code attribute comes from the first element named result
        /// anywhere in the reply, matched by local name so any namespace prefix works.
        /// </summary>
        public async Task<XDocument> LoginAsync()
        {
            if (!isConnected)
                throw new InvalidOperationException("Not connected to EPP server");

            var loginXml = GenerateLoginXml();
            var response = await SendCommandAsync(loginXml);
            
            var responseDoc = XDocument.Parse(response);
            var result = responseDoc.Descendants().FirstOrDefault(x => x.Name.LocalName == "result");
            var code = result?.Attribute("code")?.Value;
            
            // Only the exact string "1000" counts as success. Any other code throws and leaves
            // isLoggedIn false, and so does a reply with no result element, in which case code is
            // null and the message ends with an empty value.
            if (code == "1000")
            {
                isLoggedIn = true;
            }
            else
            {
                throw new Exception($"Login failed with code: {code}");
            }
            
            // The parsed reply is returned even on success, so callers can read the server's
            // message and extensions.
            return responseDoc;
        }

        /// <summary>
        /// When no session is active it sends nothing and returns a placeholder document whose root
        /// is an element named empty, so callers always get a non-null document.
        /// </summary>
        public async Task<XDocument> LogoutAsync()
        {
            if (!isLoggedIn)
                return new XDocument(new XElement("empty"));

            var logoutXml = GenerateLogoutXml();
            var response = await SendCommandAsync(logoutXml);
            
            // Cleared only after the reply has been read, so if sending or reading throws, the
            // flag keeps its old value. The reply's code is not checked, and the session counts as
            // ended whatever the server answers.
            isLoggedIn = false;
            return XDocument.Parse(response);
        }

        /// <summary>
        /// The pattern used here (EnsureLoggedIn, build, send, parse) is shared by every command
        /// method below, and none of them inspects the result code, so availability and errors must
        /// be read from the returned document by the caller.
        /// </summary>
        public async Task<XDocument> CheckDomainAsync(string domainName)
        {
            EnsureLoggedIn();
            
            var checkXml = GenerateDomainCheckXml(domainName);
            var response = await SendCommandAsync(checkXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// The list must be non-null. Each entry becomes its own name element within one check
        /// command, in list order, and an empty list produces a check with no names.
        /// </summary>
        public async Task<XDocument> CheckDomainsAsync(List<string> domainNames)
        {
            EnsureLoggedIn();
            
            var checkXml = GenerateMultipleDomainCheckXml(domainNames);
            var response = await SendCommandAsync(checkXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// The contact must be non-null; its properties are copied into a create command, and the
        /// builder also generates an authorization password for the new contact, which this class
        /// neither stores nor returns.
        /// </summary>
        public async Task<XDocument> CreateContactAsync(ContactInfo contact)
        {
            EnsureLoggedIn();
            
            var createContactXml = GenerateContactCreateXml(contact);
            var response = await SendCommandAsync(createContactXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// The authorization code is optional; null or empty leaves the authInfo block out of the
        /// request.
        /// </summary>
        public async Task<XDocument> GetContactInfoAsync(string contactId, string authCode = null)
        {
            EnsureLoggedIn();
            
            var contactInfoXml = GenerateContactInfoXml(contactId, authCode);
            var response = await SendCommandAsync(contactInfoXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// The identifier comes from contactId, not contact.Id, and every postal and contact field
        /// is sent inside one change block; null fields become empty elements rather than being
        /// left out.
        /// </summary>
        public async Task<XDocument> UpdateContactAsync(string contactId, ContactInfo contact)
        {
            EnsureLoggedIn();
            
            var updateContactXml = GenerateContactUpdateXml(contactId, contact);
            var response = await SendCommandAsync(updateContactXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Deletes by identifier alone; no authorization data is sent.
        /// </summary>
        public async Task<XDocument> DeleteContactAsync(string contactId)
        {
            EnsureLoggedIn();
            
            var deleteContactXml = GenerateContactDeleteXml(contactId);
            var response = await SendCommandAsync(deleteContactXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// The registration object supplies the name, period, nameservers, four contact roles and
        /// optional eligibility data; its nameserver list must be non-null.
        /// </summary>
        public async Task<XDocument> RegisterDomainAsync(DomainRegistration domain)
        {
            EnsureLoggedIn();
            
            var createDomainXml = GenerateDomainCreateXml(domain);
            var response = await SendCommandAsync(createDomainXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// As with contacts, a null or empty authorization code leaves the authInfo block out.
        /// </summary>
        public async Task<XDocument> GetDomainInfoAsync(string domainName, string authCode = null)
        {
            EnsureLoggedIn();
            
            var domainInfoXml = GenerateDomainInfoXml(domainName, authCode);
            var response = await SendCommandAsync(domainInfoXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// The nameservers in the first list are added, and that list must be non-null;
        /// removeNameservers may be null or empty, in which case nothing is removed. Both lists go
        /// into one update command.
        /// </summary>
        public async Task<XDocument> UpdateDomainNameserversAsync(string domainName, 
            List<string> nameservers, List<string> removeNameservers = null)
        {
            EnsureLoggedIn();
            
            var updateXml = GenerateDomainUpdateXml(domainName, nameservers, removeNameservers);
            var response = await SendCommandAsync(updateXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Every argument after the domain name is optional, and null or empty values are left out.
        /// The three contacts are sent as additions and the registrant as a change.
        /// </summary>
        public async Task<XDocument> UpdateDomainContactsAsync(string domainName, 
            string registrant = null, string adminContact = null,
            string techContact = null, string billingContact = null)
        {
            EnsureLoggedIn();
            
            var updateXml = GenerateDomainContactUpdateXml(domainName, registrant, 
                adminContact, techContact, billingContact);
            var response = await SendCommandAsync(updateXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// currentExpiry is reduced to its calendar date and years is sent as the period in years,
        /// both in a single renew command.
        /// </summary>
        public async Task<XDocument> RenewDomainAsync(string domainName, 
            DateTime currentExpiry, int years)
        {
            EnsureLoggedIn();
            
            var renewXml = GenerateDomainRenewXml(domainName, currentExpiry, years);
            var response = await SendCommandAsync(renewXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Requests a transfer. Here the authorization block is always written, so a null code
        /// gives an empty password element.
        /// </summary>
        public async Task<XDocument> TransferDomainAsync(string domainName, string authCode)
        {
            EnsureLoggedIn();
            
            var transferXml = GenerateDomainTransferXml(domainName, authCode);
            var response = await SendCommandAsync(transferXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Differs from the transfer request only in its op attribute and in treating the
        /// authorization code as optional.
        /// </summary>
        public async Task<XDocument> QueryDomainTransferAsync(string domainName, string authCode = null)
        {
            EnsureLoggedIn();
            
            var transferQueryXml = GenerateDomainTransferQueryXml(domainName, authCode);
            var response = await SendCommandAsync(transferQueryXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Same shape as the query with op set to cancel; a null or empty code again leaves out the
        /// authorization block.
        /// </summary>
        public async Task<XDocument> CancelDomainTransferAsync(string domainName, string authCode = null)
        {
            EnsureLoggedIn();
            
            var transferCancelXml = GenerateDomainTransferCancelXml(domainName, authCode);
            var response = await SendCommandAsync(transferCancelXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Deletes by name alone; the reply is returned unparsed for status.
        /// </summary>
        public async Task<XDocument> DeleteDomainAsync(string domainName)
        {
            EnsureLoggedIn();
            
            var deleteXml = GenerateDomainDeleteXml(domainName);
            var response = await SendCommandAsync(deleteXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Asks whether a single host name is available; the answer is in the returned document.
        /// </summary>
        public async Task<XDocument> CheckHostAsync(string hostname)
        {
            EnsureLoggedIn();
            
            var hostCheckXml = GenerateHostCheckXml(hostname);
            var response = await SendCommandAsync(hostCheckXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Fetches host details by name; no authorization data is sent.
        /// </summary>
        public async Task<XDocument> GetHostInfoAsync(string hostname)
        {
            EnsureLoggedIn();
            
            var hostInfoXml = GenerateHostInfoXml(hostname);
            var response = await SendCommandAsync(hostInfoXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// The address is always tagged as IPv4; the list overload handles IPv6 or several
        /// addresses.
        /// </summary>
        public async Task<XDocument> CreateHostAsync(string hostname, string ipAddress)
        {
            EnsureLoggedIn();
            
            var hostCreateXml = GenerateHostCreateXml(hostname, ipAddress);
            var response = await SendCommandAsync(hostCreateXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// The builder tags each address as v4 or v6 on its own; the list must be non-null and its
        /// order is kept.
        /// </summary>
        public async Task<XDocument> CreateHostAsync(string hostname, List<string> ipAddresses)
        {
            EnsureLoggedIn();
            
            var hostCreateXml = GenerateHostCreateMultipleIpXml(hostname, ipAddresses);
            var response = await SendCommandAsync(hostCreateXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Adds newIpAddress and removes currentIpAddress in one update, both tagged as IPv4, so
        /// replacing a host's single IPv4 address takes one round trip.
        /// </summary>
        public async Task<XDocument> UpdateHostAsync(string hostname, string newIpAddress, string currentIpAddress)
        {
            EnsureLoggedIn();
            
            var hostUpdateXml = GenerateHostUpdateXml(hostname, newIpAddress, currentIpAddress);
            var response = await SendCommandAsync(hostUpdateXml);
            
            return XDocument.Parse(response);
        }

        public async Task<XDocument> DeleteHostAsync(string hostname)
        {
            EnsureLoggedIn();
            
            var hostDeleteXml = GenerateHostDeleteXml(hostname);
            var response = await SendCommandAsync(hostDeleteXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Requests a queued message; the message id needed for AcknowledgePollAsync has to be read
        /// from this reply by the caller.
        /// </summary>
        public async Task<XDocument> PollMessagesAsync()
        {
            EnsureLoggedIn();
            
            var pollXml = GeneratePollXml();
            var response = await SendCommandAsync(pollXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Sends an acknowledgement for the given message id, taken from an earlier poll reply.
        /// </summary>
        public async Task<XDocument> AcknowledgePollAsync(string messageId)
        {
            EnsureLoggedIn();
            
            var pollAckXml = GeneratePollAckXml(messageId);
            var response = await SendCommandAsync(pollAckXml);
            
            return XDocument.Parse(response);
        }

        /// <summary>
        /// Sends a registrar info request carried through an extension element instead of a
        /// standard command; GenerateBalanceXml shows the structure.
        /// </summary>
        public async Task<XDocument> CheckBalanceAsync()
        {
            EnsureLoggedIn();

            var balanceXml = GenerateBalanceXml();
            var response = await SendCommandAsync(balanceXml);

            return XDocument.Parse(response);
        }

        /// <summary>
        /// Called first by every command method except login and logout, so no such command reaches
        /// the stream without a session.
        /// </summary>
        private void EnsureLoggedIn()
        {
            if (!isLoggedIn)
                throw new InvalidOperationException("Not logged in to EPP server");
        }

        /// <summary>
        /// SecurityElement.Escape replaces the five XML special characters with entities, for
        /// example "A&amp;B &lt;x&gt;" becomes "A&amp;amp;B &amp;lt;x&amp;gt;". ToString lets
        /// numbers and other objects through, and a null value stays null, which interpolates as an
        /// empty string and so gives an empty element.
        /// </summary>
        private static string Esc(object value) => SecurityElement.Escape(value?.ToString());

        /// <summary>
        /// One request, one reply. Replies are taken strictly in order from the stream, so two
        /// overlapping calls on the same instance would interleave frames and could receive each
        /// other's replies; each command must be awaited before the next starts.
        /// </summary>
        private async Task<string> SendCommandAsync(string command)
        {
            await WriteEppMessageAsync(command);
            return await ReadEppMessageAsync();
        }

        /// <summary>
        /// Frames the message as a 4-byte big-endian length followed by the UTF-8 bytes, with the
        /// length counting the header itself.
        /// </summary>
        private async Task WriteEppMessageAsync(string message)
        {
            if (sslStream == null)
                throw new InvalidOperationException("SSL stream not initialized");

            // The length is measured in encoded bytes, not characters, so a non-ASCII character
            // such as é adds two bytes.
            var messageBytes = Encoding.UTF8.GetBytes(message);
            // Example: a 100-byte message gives 104, which after the byte-order conversion below
            // is written as 00 00 00 68.
            var totalLength = messageBytes.Length + 4;
            var lengthBytes = BitConverter.GetBytes(totalLength);
            
            // Convert to network byte order (big endian)
            if (BitConverter.IsLittleEndian)
                Array.Reverse(lengthBytes);
            
            // Header and body are two separate writes; the flush pushes both onto the connection
            // before SendCommandAsync starts waiting for the reply.
            await sslStream.WriteAsync(lengthBytes, 0, 4);
            await sslStream.WriteAsync(messageBytes, 0, messageBytes.Length);
            await sslStream.FlushAsync();
        }

        /// <summary>
        /// Mirrors the writer: it reads exactly four header bytes, converts them from big-endian,
        /// subtracts the header's own size, then reads exactly that many body bytes.
        /// </summary>
        private async Task<string> ReadEppMessageAsync()
        {
            if (sslStream == null)
                throw new InvalidOperationException("SSL stream not initialized");

            // Read the 4-byte length header
            var lengthBytes = new byte[4];
            int bytesRead = 0;
            // ReadAsync may return fewer bytes than requested, even within the header, so the loop
            // keeps filling the remaining slots until all four have arrived.
            while (bytesRead < 4)
            {
                var read = await sslStream.ReadAsync(lengthBytes, bytesRead, 4 - bytesRead);
                // A zero-byte read means the peer closed the connection; stopping here prevents an
                // endless loop of empty reads.
                if (read == 0)
                    throw new EndOfStreamException("Connection closed");
                bytesRead += read;
            }

            // Convert from network byte order (big endian)
            if (BitConverter.IsLittleEndian)
                Array.Reverse(lengthBytes);
            
            // Example: header bytes 00 00 01 F4 give 500, leaving a 496-byte body. A header value
            // below 4 makes this negative, and the array allocation below then throws.
            var messageLength = BitConverter.ToInt32(lengthBytes, 0) - 4;
            
            // Read the actual message
            var messageBytes = new byte[messageLength];
            bytesRead = 0;
            // The same partial-read handling as for the header, since a large reply can arrive
            // spread over many TLS records.
            while (bytesRead < messageLength)
            {
                var read = await sslStream.ReadAsync(messageBytes, bytesRead, messageLength - bytesRead);
                if (read == 0)
                    throw new EndOfStreamException("Connection closed");
                bytesRead += read;
            }

            // Decoding the whole buffer at once means a multi-byte UTF-8 character that arrived
            // split across two reads is still decoded whole.
            return Encoding.UTF8.GetString(messageBytes);
        }

        /// <summary>
        /// Every builder below has the same shape: a client transaction ID drawn from a fresh
        /// Random, then one raw interpolated string holding the whole request.
        /// </summary>
        private string GenerateLoginXml()
        {
            var random = new Random();
            // Next's upper bound is exclusive, so this ID runs from login-100000 to login-999998;
            // other builders use narrower ranges such as 1000 to 9998 or 100 to 998.
            var clTRID = $"login-{random.Next(100000, 999999)}";
            
            // The raw string literal strips the indentation of its closing quotes from every line,
            // so the XML declaration starts at the very first character of the message, where XML
            // requires it. The svcs block announces the object and extension namespaces for the
            // session; among them are the kv-1.0 and arext-1.0 namespaces that the domain-create
            // extension and the balance request use.
            return $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:schemaLocation="urn:ietf:params:xml:ns:epp-1.0 epp-1.0.xsd">
                    <command>   
                        <login>
                            <clID>{Esc(clientId)}</clID>
                            <pw>{Esc(password)}</pw>
                            <options>
                                <version>1.0</version>
                                <lang>en</lang>
                            </options>
                            <svcs>
                                <objURI>urn:ietf:params:xml:ns:contact-1.0</objURI>
                                <objURI>urn:ietf:params:xml:ns:host-1.0</objURI>
                                <objURI>urn:ietf:params:xml:ns:domain-1.0</objURI>
                                <svcExtension>
                                    <extURI>urn:ar:params:xml:ns:variant-1.1</extURI>
                                    <extURI>urn:X-ar:params:xml:ns:variant-1.0</extURI>
                                    <extURI>urn:ietf:params:xml:ns:secDNS-1.1</extURI>
                                    <extURI>urn:X-ar:params:xml:ns:idnadomain-1.0</extURI>
                                    <extURI>urn:X-ar:params:xml:ns:arext-1.0</extURI>
                                    <extURI>urn:X-au:params:xml:ns:auext-1.1</extURI>
                                    <extURI>urn:ar:params:xml:ns:exAvail-1.0</extURI>
                                    <extURI>urn:X-ar:params:xml:ns:ardomain-1.0</extURI>
                                    <extURI>urn:X-ar:params:xml:ns:kv-1.0</extURI>
                                    <extURI>urn:X-au:params:xml:ns:audomain-1.0</extURI>
                                    <extURI>urn:ar:params:xml:ns:application-1.0</extURI>
                                    <extURI>urn:ar:params:xml:ns:price-1.0</extURI>
                                    <extURI>urn:ar:params:xml:ns:idn-1.0</extURI>
                                    <extURI>urn:ietf:params:xml:ns:rgp-1.0</extURI>
                                    <extURI>urn:X-ar:params:xml:ns:sync-1.0</extURI>
                                    <extURI>urn:X-ar:params:xml:ns:viext-1.0</extURI>
                                </svcExtension>
                            </svcs>
                        </login>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// Logout carries nothing but the transaction ID.
        /// </summary>
        private string GenerateLogoutXml()
        {
            var random = new Random();
            var clTRID = $"logout-{random.Next(100000, 999999)}";

            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <logout/>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// Checks a single name; the domain prefix is bound to the domain namespace on the check
        /// element itself.
        /// </summary>
        private string GenerateDomainCheckXml(string domainName)
        {
            var random = new Random();
            var clTRID = $"check-{random.Next(100000, 999999)}";
            
            return $"""
                <?xml version="1.0" encoding="utf-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:schemaLocation="urn:ietf:params:xml:ns:epp-1.0 epp-1.0.xsd">
                    <command>
                        <check>
                            <domain:check xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                                <domain:name>{Esc(domainName)}</domain:name>
                            </domain:check>
                        </check>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// Builds the same check as GenerateDomainCheckXml with one name element per list entry.
        /// </summary>
        private string GenerateMultipleDomainCheckXml(List<string> domainNames)
        {
            var random = new Random();
            var clTRID = $"check-{random.Next(100000, 999999)}";
            var domainList = new StringBuilder();
            
            foreach (var domain in domainNames)
            {
                // Each fragment carries its own 16-space indent because it is inserted at column
                // zero of the raw string; the spacing affects only readability, not the XML
                // meaning.
                domainList.AppendLine($"                <domain:name>{Esc(domain)}</domain:name>");
            }
            
            // TrimEnd drops the final line break so no blank line follows the last name; with an
            // empty list the placeholder line stays empty.
            return $"""
                <?xml version="1.0" encoding="utf-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:schemaLocation="urn:ietf:params:xml:ns:epp-1.0 epp-1.0.xsd">
                    <command>
                        <check>
                            <domain:check xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                {domainList.ToString().TrimEnd()}
                            </domain:check>
                        </check>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// Both street lines are always written, so a null Street2 becomes an empty street element
        /// rather than being left out, and the same holds for every other null field.
        /// </summary>
        private string GenerateContactCreateXml(ContactInfo contact)
        {
            var random = new Random();
            var clTRID = $"contact-{random.Next(1000, 9999)}";
            
            // The authInfo password is the prefix Con- followed by the result of
            // EppHelper.GenerateStrongPassword(); it exists only inside this request string.
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <create>
                            <contact:create xmlns:contact="urn:ietf:params:xml:ns:contact-1.0">
                                <contact:id>{Esc(contact.Id)}</contact:id>
                                <contact:postalInfo type="loc">
                                    <contact:name>{Esc(contact.Name)}</contact:name>
                                    <contact:org>{Esc(contact.Organization)}</contact:org>
                                    <contact:addr>
                                        <contact:street>{Esc(contact.Street1)}</contact:street>
                                        <contact:street>{Esc(contact.Street2)}</contact:street>
                                        <contact:city>{Esc(contact.City)}</contact:city>
                                        <contact:pc>{Esc(contact.PostalCode)}</contact:pc>
                                        <contact:cc>{Esc(contact.CountryCode)}</contact:cc>
                                    </contact:addr>
                                </contact:postalInfo>
                                <contact:voice>{Esc(contact.Phone)}</contact:voice>
                                <contact:email>{Esc(contact.Email)}</contact:email>
                                <contact:authInfo>
                                    <contact:pw>Con-{EppHelper.GenerateStrongPassword()}</contact:pw>
                                </contact:authInfo>
                            </contact:create>
                        </create>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// When a code is present, the auth section starts with a line break so it sits on its own
        /// line after the id; when absent, the id element is followed directly by the closing info
        /// tag.
        /// </summary>
        private string GenerateContactInfoXml(string contactId, string authCode = null)
        {
            var random = new Random();
            var clTRID = $"contactinfo-{random.Next(100, 999)}";
            
            var authSection = "";
            if (!string.IsNullOrEmpty(authCode))
            {
                authSection = $"""

                                        <contact:authInfo>
                                            <contact:pw>{Esc(authCode)}</contact:pw>
                                        </contact:authInfo>
                    """;
            }
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <info>
                            <contact:info xmlns:contact="urn:ietf:params:xml:ns:contact-1.0">
                                <contact:id>{Esc(contactId)}</contact:id>{authSection}
                            </contact:info>
                        </info>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// The id comes from the separate contactId argument. All fields sit in a single chg block
        /// with postal type loc, matching the layout used by create.
        /// </summary>
        private string GenerateContactUpdateXml(string contactId, ContactInfo contact)
        {
            var random = new Random();
            var clTRID = $"contactupd-{random.Next(1000, 9999)}";
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <update>
                            <contact:update xmlns:contact="urn:ietf:params:xml:ns:contact-1.0">
                                <contact:id>{Esc(contactId)}</contact:id>
                                <contact:chg>
                                    <contact:postalInfo type="loc">
                                        <contact:name>{Esc(contact.Name)}</contact:name>
                                        <contact:org>{Esc(contact.Organization)}</contact:org>
                                        <contact:addr>
                                            <contact:street>{Esc(contact.Street1)}</contact:street>
                                            <contact:street>{Esc(contact.Street2)}</contact:street>
                                            <contact:city>{Esc(contact.City)}</contact:city>
                                            <contact:pc>{Esc(contact.PostalCode)}</contact:pc>
                                            <contact:cc>{Esc(contact.CountryCode)}</contact:cc>
                                        </contact:addr>
                                    </contact:postalInfo>
                                    <contact:voice>{Esc(contact.Phone)}</contact:voice>
                                    <contact:email>{Esc(contact.Email)}</contact:email>
                                </contact:chg>
                            </contact:update>
                        </update>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// Only the identifier is sent.
        /// </summary>
        private string GenerateContactDeleteXml(string contactId)
        {
            var random = new Random();
            var clTRID = $"contactdel-{random.Next(1000, 9999)}";
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <delete>
                            <contact:delete xmlns:contact="urn:ietf:params:xml:ns:contact-1.0">
                                <contact:id>{Esc(contactId)}</contact:id>
                            </contact:delete>
                        </delete>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// Assembles the nameservers, the four contact roles, a generated domain password and an
        /// optional key-value extension into one create request.
        /// </summary>
        private string GenerateDomainCreateXml(DomainRegistration domain)
        {
            var random = new Random();
            var clTRID = $"create-{random.Next(100000, 999999)}";
            
            var nameservers = new StringBuilder();
            // Each nameserver becomes a hostObj reference, naming a host object rather than giving
            // inline addresses; an empty list leaves an empty ns element.
            foreach (var ns in domain.Nameservers)
            {
                nameservers.AppendLine($"                    <domain:hostObj>{Esc(ns)}</domain:hostObj>");
            }
            
            // KV extension data
            var extension = "";
            // Both eligibility fields must be non-null for the extension to be written, though
            // empty strings still pass this test; RegistrantName may be null and then yields an
            // empty item.
            if (domain.EligibilityType != null && domain.EligibilityId != null)
            {
                // The extension's schemaLocation uses the xsi prefix, which resolves only because
                // the root epp element of this request declares xmlns:xsi.
                extension = $"""

                            <extension>
                                <create xmlns="urn:X-ar:params:xml:ns:kv-1.0" xsi:schemaLocation="urn:X-ar:params:xml:ns:kv-1.0 kv-1.0.xsd">
                                    <kvlist name="qa">
                                        <item key="eligibilityID">{Esc(domain.EligibilityId)}</item>
                                        <item key="eligibilityType">{Esc(domain.EligibilityType)}</item>
                                        <item key="registrantName">{Esc(domain.RegistrantName)}</item>
                                    </kvlist>
                                </create>
                            </extension>
                    """;
            }
            
            // The domain password is "pwd" plus the first 8 of the 32 hex digits of a new Guid in
            // N format, for example pwd3f9a1c07, and like the contact password it is not kept. The
            // extension string is spliced in right after the closing create tag, so it lands
            // between create and clTRID.
            return $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:schemaLocation="urn:ietf:params:xml:ns:epp-1.0 epp-1.0.xsd">
                    <command>
                        <create>
                            <domain:create xmlns:domain="urn:ietf:params:xml:ns:domain-1.0" xsi:schemaLocation="urn:ietf:params:xml:ns:domain-1.0 domain-1.0.xsd">
                                <domain:name>{Esc(domain.DomainName)}</domain:name>
                                <domain:period unit="y">{domain.Years}</domain:period>
                                <domain:ns>
                {nameservers.ToString().TrimEnd()}
                                </domain:ns>
                                <domain:registrant>{Esc(domain.RegistrantContact)}</domain:registrant>
                                <domain:contact type="tech">{Esc(domain.TechContact)}</domain:contact>
                                <domain:contact type="admin">{Esc(domain.AdminContact)}</domain:contact>
                                <domain:contact type="billing">{Esc(domain.BillingContact)}</domain:contact>
                                <domain:authInfo>
                                    <domain:pw>pwd{Guid.NewGuid().ToString("N").Substring(0, 8)}</domain:pw>
                                </domain:authInfo>
                            </domain:create>
                        </create>{extension}
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// Uses the same optional-auth pattern as GenerateContactInfoXml, applied to a domain name.
        /// </summary>
        private string GenerateDomainInfoXml(string domainName, string authCode = null)
        {
            var random = new Random();
            var clTRID = $"info-{random.Next(100, 999)}";
            
            var authSection = "";
            if (!string.IsNullOrEmpty(authCode))
            {
                authSection = $"""

                                        <domain:authInfo>
                                            <domain:pw>{Esc(authCode)}</domain:pw>
                                        </domain:authInfo>
                    """;
            }
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <info>
                            <domain:info xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                                <domain:name>{Esc(domainName)}</domain:name>{authSection}
                            </domain:info>
                        </info>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// addNameservers must be non-null, while removeNameservers may be null. Each non-empty
        /// list becomes an add or rem block of hostObj entries, and an empty list contributes only
        /// an empty line.
        /// </summary>
        private string GenerateDomainUpdateXml(string domainName, List<string> addNameservers, List<string> removeNameservers)
        {
            var random = new Random();
            var clTRID = $"update-{random.Next(1000, 9999)}";
            
            var addNs = new StringBuilder();
            var remNs = new StringBuilder();
            
            if (addNameservers.Count > 0)
            {
                addNs.AppendLine("                <domain:add>");
                addNs.AppendLine("                    <domain:ns>");
                foreach (var ns in addNameservers)
                {
                    addNs.AppendLine($"                        <domain:hostObj>{Esc(ns)}</domain:hostObj>");
                }
                addNs.AppendLine("                    </domain:ns>");
                addNs.AppendLine("                </domain:add>");
            }
            
            if (removeNameservers != null && removeNameservers.Count > 0)
            {
                remNs.AppendLine("                <domain:rem>");
                remNs.AppendLine("                    <domain:ns>");
                foreach (var ns in removeNameservers)
                {
                    remNs.AppendLine($"                        <domain:hostObj>{Esc(ns)}</domain:hostObj>");
                }
                remNs.AppendLine("                    </domain:ns>");
                remNs.AppendLine("                </domain:rem>");
            }
            
            // The add block comes before rem; with both lists empty, the update names the domain
            // and nothing else.
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <update>
                            <domain:update xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                                <domain:name>{Esc(domainName)}</domain:name>
                {addNs.ToString().TrimEnd()}
                {remNs.ToString().TrimEnd()}
                            </domain:update>
                        </update>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// Each blank contact is dropped on its own; the non-blank contacts go into an add block
        /// and the registrant into chg.
        /// </summary>
        private string GenerateDomainContactUpdateXml(string domainName, string registrant, 
            string adminContact, string techContact, string billingContact)
        {
            var random = new Random();
            var clTRID = $"contactupd-{random.Next(1000, 9999)}";

            var chgSection = new StringBuilder();
            // The chg element is always written, so it appears empty when no registrant is given.
            chgSection.AppendLine("                <domain:chg>");
            if (!string.IsNullOrEmpty(registrant))
            {
                chgSection.AppendLine($"                    <domain:registrant>{Esc(registrant)}</domain:registrant>");
            }
            chgSection.AppendLine("                </domain:chg>");

            // The add block appears only when at least one of the three contacts is non-empty; for
            // example, only techContact "T1" gives an add holding a single tech contact.
            var addSection = new StringBuilder();
            if (!string.IsNullOrEmpty(adminContact) || !string.IsNullOrEmpty(techContact) || !string.IsNullOrEmpty(billingContact))
            {
                addSection.AppendLine("                <domain:add>");
                if (!string.IsNullOrEmpty(adminContact))
                {
                    addSection.AppendLine($"                    <domain:contact type=\"admin\">{Esc(adminContact)}</domain:contact>");
                }
                if (!string.IsNullOrEmpty(techContact))
                {
                    addSection.AppendLine($"                    <domain:contact type=\"tech\">{Esc(techContact)}</domain:contact>");
                }
                if (!string.IsNullOrEmpty(billingContact))
                {
                    addSection.AppendLine($"                    <domain:contact type=\"billing\">{Esc(billingContact)}</domain:contact>");
                }
                addSection.AppendLine("                </domain:add>");
            }

            // Although chg is built first, add is written before it in the request.
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <update>
                            <domain:update xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                                <domain:name>{Esc(domainName)}</domain:name>
                {addSection.ToString().TrimEnd()}
                {chgSection.ToString().TrimEnd()}
                            </domain:update>
                        </update>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        private string GenerateDomainRenewXml(string domainName, DateTime currentExpiry, int years)
        {
            var random = new Random();
            var clTRID = $"renew-{random.Next(100000, 999999)}";
            // The custom format keeps only year, month and day, so any time-of-day part of
            // currentExpiry is ignored.
            var expDate = currentExpiry.ToString("yyyy-MM-dd");
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <renew>
                            <domain:renew xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                                <domain:name>{Esc(domainName)}</domain:name>
                                <domain:curExpDate>{expDate}</domain:curExpDate>
                                <domain:period unit="y">{years}</domain:period>
                            </domain:renew>
                        </renew>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// op="request" starts a transfer, and the authInfo block is always present.
        /// </summary>
        private string GenerateDomainTransferXml(string domainName, string authCode)
        {
            var random = new Random();
            var clTRID = $"transfer-{random.Next(1000, 9999)}";
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <transfer op="request">
                            <domain:transfer xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                                <domain:name>{Esc(domainName)}</domain:name>
                                <domain:authInfo>
                                    <domain:pw>{Esc(authCode)}</domain:pw>
                                </domain:authInfo>
                            </domain:transfer>
                        </transfer>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }
        
        /// <summary>
        /// Same structure as the transfer request with op="query"; the auth block appears only when
        /// a code is given.
        /// </summary>
        private string GenerateDomainTransferQueryXml(string domainName, string authCode = null)
        {
            var random = new Random();
            var clTRID = $"transferq-{random.Next(1000, 9999)}";
            
            var authSection = "";
            if (!string.IsNullOrEmpty(authCode))
            {
                authSection = $"""

                                        <domain:authInfo>
                                            <domain:pw>{Esc(authCode)}</domain:pw>
                                        </domain:authInfo>
                        """;
            }
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <transfer op="query">
                            <domain:transfer xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                                <domain:name>{Esc(domainName)}</domain:name>{authSection}
                            </domain:transfer>
                        </transfer>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }
        
        /// <summary>
        /// Same as the query except op="cancel".
        /// </summary>
        private string GenerateDomainTransferCancelXml(string domainName, string authCode = null)
        {
            var random = new Random();
            var clTRID = $"transferc-{random.Next(1000, 9999)}";
            
            var authSection = "";
            if (!string.IsNullOrEmpty(authCode))
            {
                authSection = $"""

                                        <domain:authInfo>
                                            <domain:pw>{Esc(authCode)}</domain:pw>
                                        </domain:authInfo>
                        """;
            }
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <transfer op="cancel">
                            <domain:transfer xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                                <domain:name>{Esc(domainName)}</domain:name>{authSection}
                            </domain:transfer>
                        </transfer>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }
        
        /// <summary>
        /// Sends only the domain name inside a delete command.
        /// </summary>
        private string GenerateDomainDeleteXml(string domainName)
        {
            var random = new Random();
            var clTRID = $"delete-{random.Next(1000, 9999)}";
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <delete>
                            <domain:delete xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                                <domain:name>{Esc(domainName)}</domain:name>
                            </domain:delete>
                        </delete>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }
        
        /// <summary>
        /// Sends only the host name inside a check command.
        /// </summary>
        private string GenerateHostCheckXml(string hostname)
        {
            var random = new Random();
            var clTRID = $"hostcheck-{random.Next(100000, 999999)}";
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <check>
                            <host:check xmlns:host="urn:ietf:params:xml:ns:host-1.0">
                                <host:name>{Esc(hostname)}</host:name>
                            </host:check>
                        </check>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }
        
        /// <summary>
        /// Sends only the host name inside an info command.
        /// </summary>
        private string GenerateHostInfoXml(string hostname)
        {
            var random = new Random();
            var clTRID = $"hostinfo-{random.Next(100, 999)}";
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <info>
                            <host:info xmlns:host="urn:ietf:params:xml:ns:host-1.0">
                                <host:name>{Esc(hostname)}</host:name>
                            </host:info>
                        </info>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }
        
        /// <summary>
        /// The address is always tagged ip="v4", whatever the string holds.
        /// </summary>
        private string GenerateHostCreateXml(string hostname, string ipAddress)
        {
            var random = new Random();
            var clTRID = $"host-{random.Next(100000, 999999)}";
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <create>
                            <host:create xmlns:host="urn:ietf:params:xml:ns:host-1.0">
                                <host:name>{Esc(hostname)}</host:name>
                                <host:addr ip="v4">{Esc(ipAddress)}</host:addr>
                            </host:create>
                        </create>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }
        
        /// <summary>
        /// Creates a host with any number of addresses, written in list order; an empty list gives
        /// a host with no address elements.
        /// </summary>
        private string GenerateHostCreateMultipleIpXml(string hostname, List<string> ipAddresses)
        {
            var random = new Random();
            var clTRID = $"hostmulti-{random.Next(100000, 999999)}";
            var addrList = new StringBuilder();
            
            foreach (var ip in ipAddresses)
            {
                var ipVersion = ip.Contains(':') ? "v6" : "v4";
                addrList.AppendLine($"                <host:addr ip=\"{ipVersion}\">{Esc(ip)}</host:addr>");
            }
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <create>
                            <host:create xmlns:host="urn:ietf:params:xml:ns:host-1.0">
                                <host:name>{Esc(hostname)}</host:name>
                {addrList.ToString().TrimEnd()}
                            </host:create>
                        </create>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }
        
        /// <summary>
        /// Both the add and rem elements are always written, so both addresses are needed; a null
        /// one becomes an empty addr element.
        /// </summary>
        private string GenerateHostUpdateXml(string hostname, string newIpAddress, string currentIpAddress)
        {
            var random = new Random();
            var clTRID = $"hostupdate-{random.Next(100000, 999999)}";
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <update>
                            <host:update xmlns:host="urn:ietf:params:xml:ns:host-1.0">
                                <host:name>{Esc(hostname)}</host:name>
                                <host:add>
                                    <host:addr ip="v4">{Esc(newIpAddress)}</host:addr>
                                </host:add>
                                <host:rem>
                                    <host:addr ip="v4">{Esc(currentIpAddress)}</host:addr>
                                </host:rem>
                            </host:update>
                        </update>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }
        
        private string GenerateHostDeleteXml(string hostname)
        {
            var random = new Random();
            var clTRID = $"hostdelete-{random.Next(100000, 999999)}";
            
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <delete>
                            <host:delete xmlns:host="urn:ietf:params:xml:ns:host-1.0">
                                <host:name>{Esc(hostname)}</host:name>
                            </host:delete>
                        </delete>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// op="req" asks the server for a queued message; no other data is sent.
        /// </summary>
        private string GeneratePollXml()
        {
            var random = new Random();
            var clTRID = $"poll-{random.Next(10000, 99999)}";
            
            return $"""
                <?xml version="1.0" encoding="utf-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <poll op="req"/>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        private string GeneratePollAckXml(string messageId)
        {
            var random = new Random();
            var clTRID = $"pollack-{random.Next(1000, 9999)}";
            
            // msgID sits inside a double-quoted attribute; Esc also turns double quotes into
            // &quot;, so a quote in the id cannot end the attribute early.
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
                    <command>
                        <poll op="ack" msgID="{Esc(messageId)}"/>
                        <clTRID>{clTRID}</clTRID>
                    </command>
                </epp>
                """;
        }

        /// <summary>
        /// Looks up the registrar record inside an extension element instead of a standard command.
        /// </summary>
        private string GenerateBalanceXml()
        {
            var random = new Random();
            var clTRID = $"balance-{random.Next(10000, 99999)}";

            // The inner command element redeclares the default namespace, so it and its info and
            // clTRID children belong to the arext namespace rather than the base protocol
            // namespace, and the registrar prefix adds a third namespace for the info body. The
            // name sent is clientId, the session's own login ID.
            return $"""
                <?xml version="1.0" encoding="UTF-8" standalone="no"?>
                <epp xmlns="urn:ietf:params:xml:ns:epp-1.0" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:schemaLocation="urn:ietf:params:xml:ns:epp-1.0 epp-1.0.xsd">
                    <extension>
                        <command xmlns="urn:X-ar:params:xml:ns:arext-1.0" xsi:schemaLocation="urn:X-ar:params:xml:ns:arext-1.0 arext-1.0.xsd">
                            <info>
                                <registrar:info xmlns:registrar="urn:X-ar:params:xml:ns:registrar-1.0" xsi:schemaLocation="urn:X-ar:params:xml:ns:registrar-1.0 registrar-1.0.xsd">
                                    <registrar:name>{Esc(clientId)}</registrar:name>
                                </registrar:info>
                            </info>
                            <clTRID>{clTRID}</clTRID>
                        </command>
                    </extension>
                </epp>
                """;
        }

        /// <summary>
        /// Accepts the server certificate only when the framework reports no policy errors. Any
        /// error (name mismatch, chain problem or missing certificate) is printed and rejected,
        /// which makes AuthenticateAsClientAsync throw and ConnectAsync report a connection
        /// failure.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, 
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            
            Console.WriteLine($"Certificate error: {sslPolicyErrors}");
            return false;
        }

        /// <summary>
        /// Presents the first certificate it is offered, which here comes from the
        /// LoadClientCertificates collection holding at most one entry; returning null lets the
        /// handshake continue without a client certificate. acceptableIssuers is not consulted.
        /// </summary>
        private X509Certificate SelectLocalCertificate(object sender, string targetHost, 
            X509CertificateCollection localCertificates, X509Certificate remoteCertificate, 
            string[] acceptableIssuers)
        {
            if (localCertificates.Count > 0)
            {
                return localCertificates[0];
            }
            return null;
        }

        /// <summary>
        /// Produces an empty collection or one holding a single certificate read from
        /// CertificatePath.
        /// </summary>
        private X509CertificateCollection LoadClientCertificates()
        {
            var certificates = new X509CertificateCollection();
            
            // A blank or nonexistent path is skipped without any message.
            if (!string.IsNullOrEmpty(CertificatePath) && File.Exists(CertificatePath))
            {
                try
                {
                    // The X509Certificate2 path constructor is called without a password argument.
                    var cert = new X509Certificate2(CertificatePath);
                    certificates.Add(cert);
                }
                catch (Exception ex)
                {
                    // A load error is only printed, and the empty collection that follows means
                    // the handshake goes ahead without a client certificate.
                    Console.WriteLine($"Error loading certificate: {ex.Message}");
                }
            }
            
            return certificates;
        }

        /// <summary>
        /// Synchronous teardown: logs out first when a session is active, then releases the TLS
        /// stream and the socket.
        /// </summary>
        public void Dispose()
        {
            if (isLoggedIn)
            {
                try
                {
                    // Blocks on the async logout because Dispose cannot await; any failure,
                    // including a dead connection, is swallowed so the stream and socket are still
                    // closed.
                    LogoutAsync().GetAwaiter().GetResult();
                }
                catch { }
            }
            
            // Closing the SslStream also closes the network stream beneath it, since it was
            // created with leaveInnerStreamOpen set to false.
            sslStream?.Close();
            sslStream?.Dispose();
            tcpClient?.Close();
            // Resetting the client and both flags means ConnectAsync and LoginAsync must run again
            // before this instance can send commands.
            tcpClient = null;
            isConnected = false;
            isLoggedIn = false;
        }
    }
}
