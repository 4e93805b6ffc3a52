using Ixvotix.Data;

namespace Ixvotix.Tests;

public class NamedLockTests
{
    [Theory]
    [InlineData(IxvotixDatabaseProvider.MySql)]
    [InlineData(IxvotixDatabaseProvider.PostgreSql)]
    public async Task SecondSessionWaitsUntilTheLockIsReleased(IxvotixDatabaseProvider provider)
    {
        await using var first = await Databases.OpenAsync(provider);
        await using var second = await Databases.OpenAsync(provider);
        var name = Convert.ToHexString(Guid.NewGuid().ToByteArray());

        Assert.True(await NamedLock.AcquireAsync(provider, first, name, TimeSpan.FromSeconds(1)));
        Assert.False(await NamedLock.AcquireAsync(provider, second, name, TimeSpan.FromSeconds(1)));

        await NamedLock.ReleaseAsync(provider, first, name);
        Assert.True(await NamedLock.AcquireAsync(provider, second, name, TimeSpan.FromSeconds(1)));
        await NamedLock.ReleaseAsync(provider, second, name);
    }
}
