/*
 * Each theory gives an EppHelper check one valid value and several invalid ones, and compares the
 * boolean it returns.
 */
namespace QAEppRegistrar.Tests;

/// <summary>
/// The field rules the page checks before it sends a command: a valid value, and each invalid branch
/// </summary>
public class ValidationTests
{
    /// <summary>
    /// The invalid names are empty, a trailing dot, a space, a single label without a dot, an empty
    /// label, a leading hyphen and an overlong first label.
    /// </summary>
    [Theory]
    [InlineData("example.com.qa", true)]
    [InlineData("", false)]
    [InlineData("a.", false)]
    [InlineData("exa mple.qa", false)]
    [InlineData("localhost", false)]
    [InlineData("example..qa", false)]
    [InlineData("-example.qa", false)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.qa", false)]
    public void DomainName(string name, bool valid) => Assert.Equal(valid, EppHelper.IsValidDomainName(name));

    /// <summary>
    /// Only a bare address passes; an address in angle brackets after a display name is refused.
    /// </summary>
    [Theory]
    [InlineData("info@example.qa", true)]
    [InlineData("", false)]
    [InlineData("not-an-address", false)]
    [InlineData("Info <info@example.qa>", false)]
    public void Email(string email, bool valid) => Assert.Equal(valid, EppHelper.IsValidEmail(email));

    /// <summary>
    /// The leading plus of the +CC.number form is required; the same digits without it are refused.
    /// </summary>
    [Theory]
    [InlineData("+974.44556677", true)]
    [InlineData("", false)]
    [InlineData("974.44556677", false)]
    public void PhoneNumber(string phone, bool valid) => Assert.Equal(valid, EppHelper.IsValidPhoneNumber(phone));
}
