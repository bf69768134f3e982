using System.Security.Cryptography;
using System.Xml.Linq;

namespace QAEppRegistrar;

/// <summary>
/// Represents the result of an EPP operation
/// </summary>
public class EppResult
{
    /// <summary>
    /// The EPP result code (e.g., "1000" for success)
    /// </summary>
    public string Code { get; set; } = "";
    
    /// <summary>
    /// The EPP result message
    /// </summary>
    public string Message { get; set; } = "";
    
    /// <summary>
    /// The detailed reason if available
    /// </summary>
    public string Reason { get; set; }
    
    /// <summary>
    /// The client transaction ID
    /// </summary>
    public string ClientTransactionId { get; set; }
    
    /// <summary>
    /// The server transaction ID
    /// </summary>
    public string ServerTransactionId { get; set; }
    
    /// <summary>
    /// Whether the operation was successful
    /// </summary>
    public bool IsSuccess { get; set; }
    
    /// <summary>
    /// The raw response XML
    /// </summary>
    public string RawResponse { get; set; } = "";
    
    /// <summary>
    /// Only code, message and success are shown; Reason and both transaction IDs are left out of
    /// this text.
    /// </summary>
    public override string ToString()
    {
        return $"Code: {Code}, Message: {Message}, Success: {IsSuccess}";
    }
}

/// <summary>
/// Represents the availability status of a domain
/// </summary>
public class DomainAvailability
{
    /// <summary>
    /// The domain name checked
    /// </summary>
    public string DomainName { get; set; } = "";
    
    /// <summary>
    /// Whether the domain is available for registration
    /// </summary>
    public bool IsAvailable { get; set; }
    
    /// <summary>
    /// The reason if domain is not available
    /// </summary>
    public string Reason { get; set; } = "";
    
    public override string ToString()
    {
        return $"{DomainName}: {(IsAvailable ? "Available" : "Not Available")}" + 
              (string.IsNullOrEmpty(Reason) ? "" : $" ({Reason})");
    }
}

/// <summary>
/// Represents information about a domain from EPP domain:info response
/// </summary>
public class DomainInfo
{
    /// <summary>
    /// The domain name
    /// </summary>
    public string DomainName { get; set; } = "";
    
    /// <summary>
    /// The domain status values (e.g., "clientTransferProhibited", "ok")
    /// </summary>
    public List<string> Statuses { get; set; }
    
    /// <summary>
    /// The ROID (Registry Object ID)
    /// </summary>
    public string Roid { get; set; } = "";
    
    /// <summary>
    /// The registrant contact ID
    /// </summary>
    public string Registrant { get; set; } = "";
    
    /// <summary>
    /// The contacts dictionary (type -> id)
    /// </summary>
    public Dictionary<string, string> Contacts { get; set; }
    
    /// <summary>
    /// The nameservers for the domain
    /// </summary>
    public List<string> Nameservers { get; set; }
    
    /// <summary>
    /// The domain creation date
    /// </summary>
    public DateTime? CreationDate { get; set; }
    
    /// <summary>
    /// The domain expiration date
    /// </summary>
    public DateTime? ExpirationDate { get; set; }
    
    /// <summary>
    /// The domain update date
    /// </summary>
    public DateTime? UpdateDate { get; set; }
    
    /// <summary>
    /// The authorization code (if requested)
    /// </summary>
    public string AuthCode { get; set; } = "";

    /// <summary>
    /// Every collection is created here, so a freshly built instance can be joined or enumerated
    /// without null checks.
    /// </summary>
    public DomainInfo()
    {
        Statuses = new List<string>();
        Contacts = new Dictionary<string, string>();
        Nameservers = new List<string>();
    }
    
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        
        sb.AppendLine($"Domain: {DomainName}");
        sb.AppendLine($"Registrant: {Registrant}");
        sb.AppendLine($"Status: {string.Join(", ", Statuses)}");
        
        // The creation date is printed only when set, while an unset expiration date still prints
        // its label with an empty value.
        if (CreationDate.HasValue)
            sb.AppendLine($"Creation Date: {CreationDate}");
            
        sb.AppendLine($"Expiration Date: {ExpirationDate}");
        sb.AppendLine($"Nameservers: {string.Join(", ", Nameservers)}");
        
        return sb.ToString();
    }
}

/// <summary>
/// Represents information for a contact update operation
/// </summary>
public class ContactUpdate
{
    /// <summary>
    /// The ID of the contact to update
    /// </summary>
    public string ContactId { get; set; } = "";
    
    /// <summary>
    /// The updated contact information
    /// </summary>
    public ContactInfo NewContactInfo { get; set; }
    
    /// <summary>
    /// The current contact information to compare against
    /// </summary>
    public ContactInfo CurrentContactInfo { get; set; }
}

/// <summary>
/// Represents a poll message from the EPP server
/// </summary>
public class PollMessage
{
    /// <summary>
    /// The message ID
    /// </summary>
    public string MessageId { get; set; } = "";
    
    /// <summary>
    /// The message type (e.g., "transfer", "poll")
    /// </summary>
    public string MessageType { get; set; } = "";
    
    /// <summary>
    /// The message date
    /// </summary>
    public DateTime? MessageDate { get; set; }
    
    /// <summary>
    /// The message content
    /// </summary>
    public string MessageContent { get; set; } = "";
    
    /// <summary>
    /// The number of messages in the queue
    /// </summary>
    public int QueueCount { get; set; }
    
    public override string ToString()
    {
        return $"Message ID: {MessageId}, Type: {MessageType}, Date: {MessageDate}";
    }
}

/// <summary>
/// Represents host information from EPP host:info response
/// </summary>
public class HostInfo
{
    /// <summary>
    /// The hostname
    /// </summary>
    public string HostName { get; set; } = "";
    
    /// <summary>
    /// The IP addresses associated with the host
    /// </summary>
    public List<string> IPAddresses { get; set; }
    
    /// <summary>
    /// The host statuses
    /// </summary>
    public List<string> Statuses { get; set; }
    
    /// <summary>
    /// The host creation date
    /// </summary>
    public DateTime? CreationDate { get; set; }
    
    /// <summary>
    /// The host update date
    /// </summary>
    public DateTime? UpdateDate { get; set; }
    
    public HostInfo()
    {
        IPAddresses = new List<string>();
        Statuses = new List<string>();
    }
    
    public override string ToString()
    {
        return $"Host: {HostName}, IPs: {string.Join(", ", IPAddresses)}";
    }
}

/// <summary>
/// Represents domain transfer information
/// </summary>
public class DomainTransferInfo
{
    /// <summary>
    /// The domain name
    /// </summary>
    public string DomainName { get; set; } = "";
    
    /// <summary>
    /// The transfer status
    /// </summary>
    public string TransferStatus { get; set; } = "";
    
    /// <summary>
    /// The requested date
    /// </summary>
    public DateTime? RequestDate { get; set; }
    
    /// <summary>
    /// The action date (e.g., approval date)
    /// </summary>
    public DateTime? ActionDate { get; set; }
    
    /// <summary>
    /// The requesting registrar ID
    /// </summary>
    public string RequestingRegistrar { get; set; } = "";
    
    /// <summary>
    /// The losing registrar ID
    /// </summary>
    public string LosingRegistrar { get; set; } = "";
    
    public override string ToString()
    {
        return $"Domain: {DomainName}, Status: {TransferStatus}, Requested: {RequestDate}";
    }
}

/// <summary>
/// Represents the configuration for an EPP server connection
/// </summary>
public class EppClientConfig
{
    /// <summary>
    /// The EPP server hostname or IP address
    /// </summary>
    public string ServerUrl { get; set; } = "";
    
    /// <summary>
    /// The port number for the EPP server connection
    /// </summary>
    public int Port { get; set; }
    
    /// <summary>
    /// Your client ID/login for the EPP server
    /// </summary>
    public string ClientId { get; set; } = "";
    
    /// <summary>
    /// Your password for authentication
    /// </summary>
    public string Password { get; set; } = "";
    
    /// <summary>
    /// The path to your client certificate file
    /// </summary>
    public string CertificatePath { get; set; }
    
    /// <summary>
    /// Connection timeout in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; }
    
    /// <summary>
    /// Whether to validate the server certificate
    /// </summary>
    public bool ValidateCertificate { get; set; }
    
    /// <summary>
    /// Whether to enable logging
    /// </summary>
    public bool EnableLogging { get; set; }
    
    /// <summary>
    /// The path to the log file
    /// </summary>
    public string? LogFilePath { get; set; }
    
    /// <summary>
    /// Creates a new configuration with default values
    /// </summary>
    public static EppClientConfig GetDefaultQAConfig()
    {
        // Test (OTE) settings. Port 700 is the standard EPP port, 300 seconds is five minutes, and
        // server certificate validation is off. ClientId, Password and CertificatePath stay empty
        // or null here and must be set before connecting.
        return new EppClientConfig
        {
            ServerUrl = "epp-ote.registry.qa",
            Port = 700,
            TimeoutSeconds = 300,
            ValidateCertificate = false,
            EnableLogging = false
        };
    }
    
    /// <summary>
    /// Creates a new configuration for the QA production environment
    /// </summary>
    public static EppClientConfig GetProductionQAConfig()
    {
        // Production keeps the same port and timeout but turns certificate validation on;
        // EnableLogging stays at its default of false.
        return new EppClientConfig
        {
            ServerUrl = "epp.registry.qa", 
            Port = 700,
            TimeoutSeconds = 300,
            ValidateCertificate = true
        };
    }
}

/// <summary>
/// Helper class for common EPP operations and XML handling
/// </summary>
public static class EppHelper
{
    
    /// <summary>
    /// Parses an EPP response XML into an EppResult object
    /// </summary>
    /// <param name="response">The EPP response XML document</param>
    /// <returns>An EppResult object containing the parsed response</returns>
    public static EppResult ParseEppResponse(XDocument response)
    {
        EppResult result = new EppResult();
        
        // Lookups match on local name only, so any namespace prefix or URI parses the same way,
        // and each takes the first match in document order. IsSuccess is set only for codes 1000
        // and 1001; other 1xxx codes such as 1300 or 1301 leave it false, unlike
        // EppUtils.IsSuccess.
        try
        {
            // Find the result code regardless of namespace
            var resultElement = response.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "result");
                
            if (resultElement != null)
            {
                // A result element without a code attribute leaves Code empty, which then counts
                // as not successful.
                result.Code = resultElement.Attribute("code")?.Value ?? "";
                
                // Find message text regardless of namespace
                var msgElement = resultElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "msg");
                if (msgElement != null)
                {
                    result.Message = msgElement.Value;
                }
                
                // Get reason if present
                var reasonElement = resultElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "reason");
                // Reason is searched among all descendants of result, so a reason nested inside
                // extValue is found too.
                if (reasonElement != null)
                {
                    result.Reason = reasonElement.Value;
                }
            }
            
            // Get transaction IDs if present
            var clTrIdElement = response.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "clTRID");
                
            // Transaction IDs are searched across the whole document, not only inside trID.
            if (clTrIdElement != null)
            {
                result.ClientTransactionId = clTrIdElement.Value;
            }
            
            var svTrIdElement = response.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "svTRID");
                
            if (svTrIdElement != null)
            {
                result.ServerTransactionId = svTrIdElement.Value;
            }
            
            // Determine success
            result.IsSuccess = result.Code == "1000" || result.Code == "1001";
            
            // Store raw response
            result.RawResponse = response.ToString();
        }
        catch (Exception ex)
        {
            // 9999 marks a local parsing failure rather than a server result code; the raw XML is
            // still kept for diagnosis.
            result.Code = "9999";
            result.Message = $"Error parsing EPP response: {ex.Message}";
            result.IsSuccess = false;
            result.RawResponse = response.ToString();
        }
        
        return result;
    }
    
    /// <summary>
    /// Parses a domain check response to extract domain availability status
    /// </summary>
    /// <param name="response">The EPP response XML document</param>
    /// <returns>List of domain availability results</returns>
    public static List<DomainAvailability> ParseDomainCheckResponse(XDocument response)
    {
        var availabilityResults = new List<DomainAvailability>();
        
        try
        {
            // Find all domain name elements regardless of namespace
            var domainElements = response.Descendants()
                .Where(x => x.Name.LocalName == "name");
                
            // Every element whose local name is "name" counts, whatever its namespace, so each one
            // becomes an entry. Only avail="1" marks a domain available; "true" leaves IsAvailable
            // false here, unlike EppUtils.ParseDomainCheckResponse.
            foreach (var domainElement in domainElements)
            {
                var availability = new DomainAvailability
                {
                    DomainName = domainElement.Value,
                    IsAvailable = domainElement.Attribute("avail")?.Value == "1"
                };
                
                // Check for reason if not available
                var reasonElement = domainElement.Parent.Elements()
                    .FirstOrDefault(x => x.Name.LocalName == "reason");
                    
                // The reason is looked up among the siblings of name, that is the children of its
                // parent, and is empty when none is present.
                availability.Reason = reasonElement?.Value ?? "";
                
                availabilityResults.Add(availability);
            }
        }
        catch (Exception ex)
        {
            // Errors are only written to the console; entries built before the failing element are
            // still returned.
            Console.WriteLine($"Error parsing domain check response: {ex.Message}");
        }
        
        return availabilityResults;
    }
    
    /// <summary>
    /// Parses a domain:info response to extract domain information
    /// </summary>
    /// <param name="response">The EPP response XML document</param>
    /// <returns>DomainInfo object with the domain information</returns>
    public static DomainInfo ParseDomainInfoResponse(XDocument response)
    {
        // Without an infData element the result keeps empty strings and empty collections; after a
        // parse error it holds whatever was filled before the error.
        var domainInfo = new DomainInfo();
        
        try
        {
            // Namespace could be different based on the actual response
            // Look for the infData element regardless of namespace
            var infDataElement = response.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "infData");
                
            if (infDataElement != null)
            {
                // Get domain name
                var nameElement = infDataElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "name");
                domainInfo.DomainName = nameElement?.Value ?? "";
                
                // Get ROID
                var roidElement = infDataElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "roid");
                domainInfo.Roid = roidElement?.Value ?? "";
                
                // Get statuses
                var statusElements = infDataElement.Descendants()
                    .Where(x => x.Name.LocalName == "status");
                    
                // Status values come from the s attribute; status elements without one are dropped
                // rather than stored as empty strings.
                domainInfo.Statuses = statusElements
                    .Select(s => s.Attribute("s")?.Value ?? "")
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                
                // Get registrant
                var registrantElement = infDataElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "registrant");
                domainInfo.Registrant = registrantElement?.Value ?? "";
                
                // Get contacts
                var contactElements = infDataElement.Descendants()
                    .Where(x => x.Name.LocalName == "contact");
                    
                // Contacts are keyed by their type attribute, so when two contacts share a type
                // the later one overwrites the earlier. Contacts without a type are skipped.
                domainInfo.Contacts = new Dictionary<string, string>();
                
                foreach (var contact in contactElements)
                {
                    string? type = contact.Attribute("type")?.Value;
                    if (!string.IsNullOrEmpty(type))
                    {
                        domainInfo.Contacts[type] = contact.Value;
                    }
                }
                
                // Get nameservers
                var nsElements = infDataElement.Descendants()
                    .Where(x => x.Name.LocalName == "hostObj");
                    
                // Only elements named hostObj are collected as nameservers.
                domainInfo.Nameservers = nsElements
                    .Select(h => h.Value)
                    .ToList();
                
                // Get dates
                var crDateElement = infDataElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "crDate");
                
                // TryParse leaves the date null when the text is missing or unparseable. With no
                // DateTimeStyles, a timestamp ending in Z is converted to local time, so the
                // stored value has Kind Local.
                if (crDateElement != null && DateTime.TryParse(crDateElement.Value, out DateTime creationDate))
                {
                    domainInfo.CreationDate = creationDate;
                }
                
                var exDateElement = infDataElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "exDate");
                    
                if (exDateElement != null && DateTime.TryParse(exDateElement.Value, out DateTime expirationDate))
                {
                    domainInfo.ExpirationDate = expirationDate;
                }
                
                var upDateElement = infDataElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "upDate");
                    
                if (upDateElement != null && DateTime.TryParse(upDateElement.Value, out DateTime updateDate))
                {
                    domainInfo.UpdateDate = updateDate;
                }
                
                // Get authorization info
                var authInfoElement = infDataElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "pw");
                // The first pw element anywhere under infData is used; it stays empty when the
                // response carries none.
                domainInfo.AuthCode = authInfoElement?.Value ?? "";
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error parsing domain info response: {ex.Message}");
        }
        
        return domainInfo;
    }
    
    /// <summary>
    /// Generates a strong random password
    /// </summary>
    /// <param name="length">The length of the password</param>
    /// <returns>A random password</returns>
    public static string GenerateStrongPassword(int length = 12)
    {
        // 54 characters: I, L, O, i, l, o, 0 and 1 are left out. Each character is drawn with
        // RandomNumberGenerator, so 12 characters give about 12 × log2(54) ≈ 69 bits. No character
        // class is guaranteed to appear.
        const string validChars = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789"; // No confusing chars
        // A length of 0 yields an empty string; a negative length makes Enumerable.Repeat throw.
        return new string(Enumerable.Repeat(validChars, length)
            .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
    }
    
    /// <summary>
    /// Generates a unique client transaction ID
    /// </summary>
    /// <param name="prefix">Optional prefix for the transaction ID</param>
    /// <returns>A unique client transaction ID</returns>
    public static string GenerateClientTransactionId(string prefix = "clTRID")
    {
        // Format is prefix, a 14-digit UTC timestamp to the second, and a number from 1000 to
        // 9998, since the upper bound of Next is exclusive. Within one second only those 8999
        // values tell IDs apart.
        return $"{prefix}-{DateTime.UtcNow.ToString("yyyyMMddHHmmss")}-{new Random().Next(1000, 9999)}";
    }
    
    /// <summary>
    /// Validates a domain name format
    /// </summary>
    /// <param name="domainName">The domain name to validate</param>
    /// <returns>True if the domain name format is valid</returns>
    public static bool IsValidDomainName(string domainName)
    {
        // Basic domain name validation - must be alphanumeric with hyphens and dots
        if (string.IsNullOrEmpty(domainName))
            return false;
            
        // Check length
        if (domainName.Length < 3 || domainName.Length > 253)
            return false;
            
        // Only ASCII letters, digits, dots and hyphens pass, so internationalized names must
        // already be in xn-- form. The whole name must also be 3 to 253 characters.
        if (!System.Text.RegularExpressions.Regex.IsMatch(domainName, "^[a-zA-Z0-9.-]+$"))
            return false;
            
        // Labels must not be empty or start or end with hyphen
        string[] parts = domainName.Split('.');
        // At least two labels are required, so a bare label such as "qa" fails. A trailing dot
        // leaves an empty last label, which the loop rejects.
        if (parts.Length < 2)
            return false;
            
        foreach (var part in parts)
        {
            // Each label must be 1 to 63 characters.
            if (string.IsNullOrEmpty(part) || part.Length > 63)
                return false;
                
            if (part.StartsWith('-') || part.EndsWith('-'))
                return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Validates an email address format
    /// </summary>
    /// <param name="email">The email address to validate</param>
    /// <returns>True if the email format is valid</returns>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrEmpty(email))
            return false;
            
        try
        {
            // Use .NET's built-in validation
            var addr = new System.Net.Mail.MailAddress(email);
            // MailAddress also accepts forms such as "Name <user@host>" or surrounding spaces;
            // comparing Address with the input rejects anything but the bare address.
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Validates a phone number in international format
    /// </summary>
    /// <param name="phoneNumber">The phone number to validate</param>
    /// <returns>True if the phone number format is valid</returns>
    public static bool IsValidPhoneNumber(string phoneNumber)
    {
        // Accepts a plus and a non-zero digit, then either up to 14 more digits with no dot, or up
        // to two more country-code digits, a dot and 1 to 14 digits. "+974.44123456" and
        // "+1.9999999999" pass, and so does the dotless "+97444123456".
        if (string.IsNullOrEmpty(phoneNumber))
            return false;
            
        // EPP phone numbers need to be in international format: +Country.PhoneNumber
        // Example: +1.9999999999
        return System.Text.RegularExpressions.Regex.IsMatch(phoneNumber, @"^\+[1-9](\d{1,14}|\d{0,2}\.\d{1,14})$");
    }
    
    /// <summary>
    /// Converts an XML string to a formatted XML string
    /// </summary>
    /// <param name="xml">The XML string to format</param>
    /// <returns>A formatted XML string</returns>
    public static string FormatXml(string xml)
    {
        try
        {
            var doc = XDocument.Parse(xml);
            // XDocument.ToString indents the output and omits the XML declaration.
            return doc.ToString();
        }
        catch
        {
            // Malformed input comes back unchanged, so the caller cannot tell formatted from
            // unformatted text.
            return xml; // Return original if parsing fails
        }
    }
    
    /// <summary>
    /// Extracts error details from an EPP response
    /// </summary>
    /// <param name="response">The EPP response XML</param>
    /// <returns>Formatted error information</returns>
    public static string ExtractErrorDetails(XDocument response)
    {
        var errorDetails = new List<string>();
        
        try
        {
            // Find result elements regardless of namespace
            var resultElements = response.Descendants()
                .Where(x => x.Name.LocalName == "result");
                
            // Every result element is examined, since a response can carry several.
            foreach (var resultElement in resultElements)
            {
                // Get the result code
                string code = resultElement.Attribute("code")?.Value ?? "";
                
                // Find message element
                var msgElement = resultElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "msg");
                string message = msgElement?.Value ?? "";
                
                // Find reason element
                var reasonElement = resultElement.Descendants()
                    .FirstOrDefault(x => x.Name.LocalName == "reason");
                string reason = reasonElement?.Value ?? "";
                
                // Results without a code and the two success codes are skipped; other 1xxx codes
                // such as 1300 or 1301 are still listed.
                if (!string.IsNullOrEmpty(code) && code != "1000" && code != "1001")
                {
                    string error = $"Code: {code}";
                    if (!string.IsNullOrEmpty(message))
                        error += $", Message: {message}";
                    if (!string.IsNullOrEmpty(reason))
                        error += $", Reason: {reason}";
                            
                    errorDetails.Add(error);
                }
            }
        }
        catch (Exception ex)
        {
            // A parse error is added after any entries already collected.
            errorDetails.Add($"Error parsing response: {ex.Message}");
        }
        
        // Entries are joined with "; ", e.g. "Code: 2303, Message: Object does not exist; Code:
        // 2201". When nothing was collected, including when every result was 1000 or 1001, the
        // text is "Unknown error".
        return errorDetails.Count > 0 
            ? string.Join("; ", errorDetails)
            : "Unknown error";
    }
}
