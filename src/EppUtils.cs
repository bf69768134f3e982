using System.Xml.Linq;

namespace QAEppRegistrar;

/// <summary>
/// Utility methods for EPP operations
/// </summary>
public static class EppUtils
{
    /// <summary>
    /// Gets the result code from an EPP response
    /// </summary>
    /// <param name="response">The EPP response to parse</param>
    /// <returns>Result code or null if not found</returns>
    public static string? GetResultCode(XDocument response)
    {
        var result = response.Descendants().FirstOrDefault(x => x.Name.LocalName == "result");
        return result?.Attribute("code")?.Value;
    }
    
    /// <summary>
    /// Gets the result message from an EPP response
    /// </summary>
    /// <param name="response">The EPP response to parse</param>
    /// <returns>Result message or null if not found</returns>
    public static string? GetResultMessage(XDocument response)
    {
        // The first msg in the whole document is returned, not only one inside result.
        var message = response.Descendants().FirstOrDefault(x => x.Name.LocalName == "msg");
        return message?.Value;
    }
    
    /// <summary>
    /// Checks if the EPP response indicates success
    /// </summary>
    /// <param name="response">The EPP response to check</param>
    /// <returns>True if the response indicates success</returns>
    public static bool IsSuccess(XDocument response)
    {
        var code = GetResultCode(response);
        // Any code starting with "1" counts, including 1300 and 1301, which is broader than
        // EppResult.IsSuccess.
        return code != null && code.StartsWith("1");
    }
    
    /// <summary>
    /// Gets the availability status from an EPP domain check response
    /// </summary>
    /// <param name="response">The EPP response to parse</param>
    /// <returns>Dictionary of domain names mapped to availability status</returns>
    public static Dictionary<string, bool> ParseDomainCheckResponse(XDocument response)
    {
        // Only name elements whose namespace URI contains "domain" are read, and those without
        // avail are skipped. "1" or "true" in any casing means available. A name listed twice
        // keeps its last value.
        var availabilityResults = new Dictionary<string, bool>();
        
        // Find all name elements in the response, regardless of namespace
        var nameElements = response.Descendants()
            .Where(x => x.Name.LocalName == "name" && x.Name.Namespace.ToString().Contains("domain"))
            .ToList();
        
        foreach (var nameElement in nameElements)
        {
            var availAttribute = nameElement.Attribute("avail");
            if (availAttribute != null)
            {
                // Convert attribute value to boolean
                // "1" or "true" means available, "0" or "false" means not available
                bool isAvailable = availAttribute.Value == "1" || 
                                 availAttribute.Value.ToLower() == "true";
                
                availabilityResults[nameElement.Value] = isAvailable;
            }
        }
        
        return availabilityResults;
    }
    
    /// <summary>
    /// Gets the contact ID from a contact:creData element in an EPP response
    /// </summary>
    /// <param name="response">The EPP response to parse</param>
    /// <returns>The contact ID or null if not found</returns>
    public static string? GetCreatedContactId(XDocument response)
    {
        // The first id element whose namespace URI contains "contact" is used, wherever it sits in
        // the document.
        var idElement = response.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "id" && x.Name.Namespace.ToString().Contains("contact"));
        
        return idElement?.Value;
    }
    
    /// <summary>
    /// Gets the crDate (creation date) from a domain:creData element in an EPP response
    /// </summary>
    /// <param name="response">The EPP response to parse</param>
    /// <returns>The creation date as a DateTime or null if not found</returns>
    public static DateTime? GetDomainCreationDate(XDocument response)
    {
        // crDate is matched in any namespace, so the first creation date of any object type in the
        // response is returned.
        var crDateElement = response.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "crDate");
        
        if (crDateElement != null && DateTime.TryParse(crDateElement.Value, out var creationDate))
        {
            return creationDate;
        }
        
        return null;
    }
    
    /// <summary>
    /// Gets the exDate (expiration date) from a domain:creData element in an EPP response
    /// </summary>
    /// <param name="response">The EPP response to parse</param>
    /// <returns>The expiration date as a DateTime or null if not found</returns>
    public static DateTime? GetDomainExpirationDate(XDocument response)
    {
        var exDateElement = response.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "exDate");
        
        if (exDateElement != null && DateTime.TryParse(exDateElement.Value, out var expirationDate))
        {
            return expirationDate;
        }
        
        return null;
    }
    
    /// <summary>
    /// Gets the count attribute from a message queue element in an EPP poll response
    /// </summary>
    /// <param name="response">The EPP response to parse</param>
    /// <returns>The message count or 0 if not found</returns>
    public static int GetPollMessageCount(XDocument response)
    {
        // A missing msgQ, a missing count or an unparseable count all give 0, the same as an empty
        // queue.
        var msgQ = response.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "msgQ");
        
        if (msgQ != null)
        {
            var countAttr = msgQ.Attribute("count");
            if (countAttr != null && int.TryParse(countAttr.Value, out var count))
            {
                return count;
            }
        }
        
        return 0;
    }
    
    /// <summary>
    /// Gets the ID attribute from a message queue element in an EPP poll response
    /// </summary>
    /// <param name="response">The EPP response to parse</param>
    /// <returns>The message ID or null if not found</returns>
    public static string? GetPollMessageId(XDocument response)
    {
        var msgQ = response.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "msgQ");
            
        // The message ID is the id attribute of msgQ; null when the element or the attribute is
        // absent.
        return msgQ?.Attribute("id")?.Value;
    }
}
