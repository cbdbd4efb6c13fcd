using RemoteSysManager.Utils;

namespace RemoteSysManager.Tests;

public class FunctionsTests
{
    [Fact]
    public void IsPublicIPAddress_TellsPublicAddressesFromPrivateLoopbackLinkLocalAndNames()
    {
        Assert.True(Functions.IsPublicIPAddress("8.8.8.8"));
        Assert.True(Functions.IsPublicIPAddress("172.32.0.1"));
        Assert.True(Functions.IsPublicIPAddress("2001:4860:4860::8888"));

        Assert.False(Functions.IsPublicIPAddress("10.1.2.3"));
        Assert.False(Functions.IsPublicIPAddress("172.16.0.1"));
        Assert.False(Functions.IsPublicIPAddress("172.31.255.254"));
        Assert.False(Functions.IsPublicIPAddress("192.168.1.10"));
        Assert.False(Functions.IsPublicIPAddress("127.0.0.1"));
        Assert.False(Functions.IsPublicIPAddress("169.254.10.20"));
        Assert.False(Functions.IsPublicIPAddress("::1"));
        Assert.False(Functions.IsPublicIPAddress("fe80::1"));
        Assert.False(Functions.IsPublicIPAddress("fd00::1"));
        Assert.False(Functions.IsPublicIPAddress("srv01"));
    }
}
