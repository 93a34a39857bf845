using PrivaVio.Core.Services;

namespace PrivaVio.Core.Tests;

public class EmailBuilderTests
{
    [Fact]
    public void Invitation_email_names_group_and_code()
    {
        var html = InvitationEmailBuilder.BuildHtml("ann@example.com", "Bob", "Trip", "ABC123", "https://app.example", "en");
        Assert.Contains("Trip", html);
        Assert.Contains("ABC123", html);
        Assert.DoesNotContain("invite_", InvitationEmailBuilder.BuildSubject("Trip", "Bob", "en"));
    }
}
