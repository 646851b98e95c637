/*
 * Checks that Clean.Get returns one fixed identifier, equal across calls and across separate
 * instances.
 */
using CleanupBackups;
using Xunit;

public class CleanTests
{
    [Fact]
    public void GetGivesTheSameIdentifierOnEveryCall()
    {
        var clean = new Clean();
        Assert.Equal("AF1ACAE7-0EE9-4F4D-9F01-738427C7B57A", clean.Get());
        Assert.Equal(clean.Get(), new Clean().Get());
    }
}
