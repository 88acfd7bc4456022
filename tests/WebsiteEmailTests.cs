using System.Net;

namespace RenteVel.Tests;

public class WebsiteEmailTests
{
    [Theory]
    [InlineData("10.1.2.3")] [InlineData("172.31.255.255")] [InlineData("169.254.1.1")] [InlineData("100.64.0.1")]
    [InlineData("::ffff:127.0.0.1")] [InlineData("fe80::1")] [InlineData("fd00::1")]
    public void LocalAndPrivateAddressesAreNotPublic(string address) => Assert.False(WebsiteEmail.PublicAddress(IPAddress.Parse(address)));

    [Theory]
    [InlineData("172.32.0.1")] [InlineData("2606:4700::1111")]
    public void InternetAddressesArePublic(string address) => Assert.True(WebsiteEmail.PublicAddress(IPAddress.Parse(address)));

    [Theory]
    [InlineData("localhost")] [InlineData("http://127.0.0.1/")]
    public async Task SiteOnThisMachineIsNotRead(string website)
    {
        var result = await WebsiteEmail.FindDetailed(website, CancellationToken.None);
        Assert.Equal(0, result.PagesRead);
        Assert.Empty(result.Emails);
    }
}
