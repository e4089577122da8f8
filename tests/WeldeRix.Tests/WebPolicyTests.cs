/*
 * Checks WebPolicy and Purchases decisions by URL or host. The app's base URL is the static
 * AppConfig.BaseUrl, so WithBaseUrl swaps it for each case and restores it afterwards. The
 * AppConfig collection runs these tests serially with any others in that collection, so they don't
 * see each other's base URL.
 */
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace WeldeRix.Tests;

[Collection("AppConfig")]
public class WebPolicyTests
{
    [Theory]
    [InlineData("https://broadcaster.welderix.pro/", "https://BROADCASTER.welderix.pro/events", true)]
    [InlineData("https://broadcaster.welderix.pro/", "https://example.com/", false)]
    // Loopback pages are the app's only when the base URL is that same loopback host.
    [InlineData("https://broadcaster.welderix.pro/", "http://localhost:3000/", false)]
    [InlineData("http://localhost:3000/", "http://localhost:3000/events", true)]
    [InlineData("http://localhost:3000/", "http://127.0.0.1:3000/", false)]
    [InlineData("http://localhost:3000/", "https://broadcaster.welderix.pro/", true)]
    public void InAppPages(string baseUrl, string url, bool inApp)
    {
        WithBaseUrl(baseUrl, () => Assert.Equal(inApp, WebPolicy.IsInApp(new Uri(url))));
    }

    [Theory]
    [InlineData("https://checkout.stripe.com/c/pay/x", true)]
    [InlineData("https://Billing.Stripe.com/p/session", true)]
    [InlineData("https://broadcaster.welderix.pro/API/Unlock/42", true)]
    [InlineData("https://broadcaster.welderix.pro/api/payrestore/", true)]
    [InlineData("https://broadcaster.welderix.pro/api/events/42", false)]
    [InlineData("https://stripe.com/pricing", false)]
    public void CheckoutLinks(string url, bool purchase)
    {
        Assert.Equal(purchase, Purchases.IsPurchase(new Uri(url)));
    }

    [Theory]
    [InlineData("broadcaster.welderix.pro", CoreWebView2PermissionKind.Camera, CoreWebView2PermissionState.Allow)]
    [InlineData("Broadcaster.Welderix.Pro", CoreWebView2PermissionKind.Microphone, CoreWebView2PermissionState.Allow)]
    [InlineData("broadcaster.welderix.pro", CoreWebView2PermissionKind.Geolocation, CoreWebView2PermissionState.Deny)]
    [InlineData("broadcaster.welderix.pro", CoreWebView2PermissionKind.WindowManagement, CoreWebView2PermissionState.Default)]
    [InlineData("example.com", CoreWebView2PermissionKind.Camera, CoreWebView2PermissionState.Deny)]
    [InlineData("", CoreWebView2PermissionKind.Autoplay, CoreWebView2PermissionState.Deny)]
    [InlineData("localhost", CoreWebView2PermissionKind.Camera, CoreWebView2PermissionState.Deny)]
    public void PermissionsByOrigin(string host, CoreWebView2PermissionKind kind, CoreWebView2PermissionState expected)
    {
        WithBaseUrl("https://broadcaster.welderix.pro/", () => Assert.Equal(expected, WebPolicy.Permission(kind, host)));
    }

    [Fact]
    public void ALoopbackBaseUrlGetsPermissions()
    {
        WithBaseUrl("http://localhost:3000/", () =>
            Assert.Equal(CoreWebView2PermissionState.Allow, WebPolicy.Permission(CoreWebView2PermissionKind.Camera, "localhost")));
    }

    private static void WithBaseUrl(string baseUrl, Action test)
    {
        // The previous value is restored in finally, so a failing assert cannot leak a changed
        // base URL into later tests.
        var kept = AppConfig.BaseUrl;
        AppConfig.BaseUrl = new Uri(baseUrl);
        try { test(); }
        finally { AppConfig.BaseUrl = kept; }
    }
}
