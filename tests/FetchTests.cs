/*
 * Checks that Fetch returns the lookup service's answer unchanged, trailing newline included.
 */
using Xunit;
using Plugin = PelvaVik.PelvaVik;

public class FetchTests
{
    [Fact]
    public void FetchReturnsTheLookupServicesAnswerAsSent()
    {
        Listener lookup = new Listener("203.0.113.7\n");
        Plugin.fetchAddress = lookup.Address;
        Assert.Equal("203.0.113.7\n", Plugin.Fetch());
    }
}
