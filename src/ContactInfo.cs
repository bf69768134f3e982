namespace QAEppRegistrar;

/// <summary>
/// Represents contact information for .QA domain registration
/// </summary>
public class ContactInfo
{
    /// <summary>
    /// Contact ID (auto-generated or provided)
    /// </summary>
    public string Id { get; set; } = "";
    
    /// <summary>
    /// Contact name
    /// </summary>
    public string Name { get; set; } = "";
    
    /// <summary>
    /// Organization name (if applicable)
    /// </summary>
    public string Organization { get; set; } = "";
    
    /// <summary>
    /// Street address line 1
    /// </summary>
    public string Street1 { get; set; } = "";
    
    /// <summary>
    /// Street address line 2 (optional)
    /// </summary>
    public string Street2 { get; set; } = "";
    
    /// <summary>
    /// City
    /// </summary>
    public string City { get; set; } = "";
    
    /// <summary>
    /// Postal code (optional)
    /// </summary>
    public string PostalCode { get; set; } = "";
    
    /// <summary>
    /// Country code (2 characters, e.g., "QA")
    /// </summary>
    public string CountryCode { get; set; } = "";
    
    /// <summary>
    /// Phone number (international format)
    /// </summary>
    public string Phone { get; set; } = "";
    
    /// <summary>
    /// Email address
    /// </summary>
    public string Email { get; set; } = "";
    
    /// <summary>
    /// Fax number (optional)
    /// </summary>
    public string Fax { get; set; } = "";
}
