/*
 * Carries the inputs and output of an EPP test form as plain settable properties: connection
 * settings, domain, contact, nameserver, host, eligibility and poll fields, plus result text.
 * EligibilityTypes and YearOptions are expression-bodied, so each read builds a new list.
 * EligibilityTypes adds a leading empty entry ahead of the five values listed on
 * DomainRegistration.EligibilityType.
 */
using System.Collections.Generic;

namespace QAEppRegistrar.Models
{
    public class EppTestViewModel
    {
        // Connection settings
        public string ServerUrl { get; set; } = "";
        /// <summary>
        /// Has no initializer, so it is 0 until set; both EppClientConfig preset factories use 700.
        /// </summary>
        public int Port { get; set; }
        public string ClientId { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>
        /// These connection strings start as empty strings, but the domain, contact, assignment,
        /// nameserver, host, eligibility and poll strings below start as null, so code reading them
        /// must handle null.
        /// </summary>
        public string CertificatePath { get; set; } = "";
        
        // Connection status
        public bool IsConnected { get; set; }
        
        // Domain fields
        public string DomainName { get; set; }
        public string AuthCode { get; set; }
        /// <summary>
        /// Starts at 1, the smallest entry in YearOptions (1 through 10), matching
        /// DomainRegistration.Years.
        /// </summary>
        public int Years { get; set; } = 1;
        
        // Contact fields
        public string ContactId { get; set; }
        public string ContactName { get; set; }
        public string ContactOrg { get; set; }
        public string ContactEmail { get; set; }
        public string ContactPhone { get; set; }
        public string ContactStreet1 { get; set; }
        public string ContactStreet2 { get; set; }
        public string ContactCity { get; set; }
        public string ContactPostalCode { get; set; }
        public string ContactCountry { get; set; }
        
        // Contact assignments
        public string RegistrantContact { get; set; }
        public string AdminContact { get; set; }
        public string TechContact { get; set; }
        public string BillingContact { get; set; }
        
        // Nameservers
        public string NS1 { get; set; }
        public string NS2 { get; set; }
        public string NS3 { get; set; }
        public string NS4 { get; set; }
        
        // Host fields
        public string Hostname { get; set; }
        public string HostIP { get; set; }
        public string NewHostIP { get; set; }
        
        // QA Eligibility fields
        public string EligibilityType { get; set; }
        public string EligibilityId { get; set; }
        public string RegistrantName { get; set; }
        
        // Poll fields
        public string MessageId { get; set; }
        
        // Results
        public string Results { get; set; } = "";
        public string MultipleDomains { get; set; } = "";
        
        // QA Eligibility Types
        public List<string> EligibilityTypes => new List<string> 
        { 
            "", 
            "Trade License", 
            "ISP", 
            "Individual", 
            "Government", 
            "Organization" 
        };
        
        // Years options
        public List<int> YearOptions => new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
    }
}
