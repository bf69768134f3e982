/*
 * Checks the helpers that read responses against one fixed domain check response, parsed once and
 * shared by both tests. The first test reads the result code, message and success flag; the second
 * reads the availability line for each checked name.
 */
using System.Xml.Linq;

namespace QAEppRegistrar.Tests;

/// <summary>
/// The helpers that read responses, on a domain check response as RFC 5730 and 5731 write it
/// </summary>
public class EppResponseTests
{
    /// <summary>
    /// One name is available with no reason and one is taken with a reason, so both outcomes are
    /// covered. The result elements sit in the default EPP namespace, while chkData uses the domain
    /// prefix.
    /// </summary>
    private static readonly XDocument CheckResponse = XDocument.Parse("""
        <epp xmlns="urn:ietf:params:xml:ns:epp-1.0">
          <response>
            <result code="1000"><msg>Command completed successfully</msg></result>
            <resData>
              <domain:chkData xmlns:domain="urn:ietf:params:xml:ns:domain-1.0">
                <domain:cd><domain:name avail="1">example.qa</domain:name></domain:cd>
                <domain:cd><domain:name avail="0">example.com.qa</domain:name><domain:reason>In use</domain:reason></domain:cd>
              </domain:chkData>
            </resData>
            <trID><clTRID>ABC-12345</clTRID><svTRID>54322-XYZ</svTRID></trID>
          </response>
        </epp>
        """);

    [Fact]
    public void ResultCodeAndMessageAreReadInTheEppNamespace()
    {
        Assert.Equal("1000", EppUtils.GetResultCode(CheckResponse));
        Assert.Equal("Command completed successfully", EppUtils.GetResultMessage(CheckResponse));
        Assert.True(EppUtils.IsSuccess(CheckResponse));
    }

    [Fact]
    public void DomainCheckGivesEachNameItsAvailabilityAndReason()
    {
        var results = EppHelper.ParseDomainCheckResponse(CheckResponse);

        // Each result prints as 'name: Available' or 'name: Not Available (reason)', and the
        // sequence must follow the order of the cd elements.
        Assert.Equal(new[] { "example.qa: Available", "example.com.qa: Not Available (In use)" },
            results.Select(r => r.ToString()));
    }
}
