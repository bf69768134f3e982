namespace QAEppRegistrar;

/// <summary>
/// Represents domain registration information
/// </summary>
public class DomainRegistration
{
    /// <summary>
    /// Domain name to register
    /// </summary>
    public string DomainName { get; set; } = "";
    
    /// <summary>
    /// Registration period in years
    /// </summary>
    public int Years { get; set; } = 1;
    
    /// <summary>
    /// List of nameservers
    /// </summary>
    public List<string> Nameservers { get; set; } = new List<string>();
    
    /// <summary>
    /// Registrant contact ID (required)
    /// </summary>
    public string RegistrantContact { get; set; } = "";
    
    /// <summary>
    /// Technical contact ID (required)
    /// </summary>
    public string TechContact { get; set; } = "";
    
    /// <summary>
    /// Administrative contact ID (optional)
    /// </summary>
    public string AdminContact { get; set; } = "";
    
    /// <summary>
    /// Billing contact ID (optional)
    /// </summary>
    public string BillingContact { get; set; } = "";
    
    /// <summary>
    /// Eligibility type for .QA domains
    /// Valid values: "Trade License", "ISP", "Individual", "Government", "Organization"
    /// </summary>
    public string EligibilityType { get; set; }
    
    /// <summary>
    /// Eligibility ID (e.g., trade license number, ISP number)
    /// </summary>
    public string EligibilityId { get; set; }
    
    /// <summary>
    /// Registrant name for eligibility verification
    /// </summary>
    public string RegistrantName { get; set; }
}
