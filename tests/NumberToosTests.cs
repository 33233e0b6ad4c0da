/*
 * Checks that NumberToos hands out 0, 1, 2 after Start and restarts at 0 on a second Start. After
 * Shutdown, a fresh instance also begins at 0.
 */
using Xunit;

public class NumberToosTests
{
    [Fact]
    public void SoleNumbersCountFromZeroAfterStartAndAfterShutdown()
    {
        NumberToos numbers = NumberToos.GetInstance();
        numbers.Start();
        Assert.Equal(0, numbers.GetSoleNumber());
        Assert.Equal(1, numbers.GetSoleNumber());
        Assert.Equal(2, numbers.GetSoleNumber());

        numbers.Start();
        Assert.Equal(0, numbers.GetSoleNumber());

        numbers.Shutdown();
        Assert.Equal(0, NumberToos.GetInstance().GetSoleNumber());
    }
}
