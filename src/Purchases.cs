/*
 * Recognizes checkout URLs, by Stripe host or by checkout path prefix, and sends them to the
 * external browser. Only the host and path are logged.
 */
namespace WeldeRix;

static class Purchases
{
  /// <summary>The web app's checkout endpoints.</summary>
  static readonly string[] CheckoutPaths = ["/api/unlock/", "/api/buypack/", "/api/upgrade/", "/api/payrestore/"];

  static readonly HashSet<string> StripeHosts = new(StringComparer.OrdinalIgnoreCase) { "checkout.stripe.com", "buy.stripe.com", "billing.stripe.com" };

  /// <summary>
  /// A checkout path must start with one of the prefixes, trailing slash included: /api/unlock/pro
  /// matches, but /api/unlock does not.
  /// </summary>
  public static bool IsPurchase(Uri url) => StripeHosts.Contains(url.Host.ToLowerInvariant()) || CheckoutPaths.Any(url.AbsolutePath.ToLowerInvariant().StartsWith);

  public static void Open(Uri url)
  {
    Log.Info("Opening checkout in the browser: " + url.Host + url.AbsolutePath);
    ExternalLauncher.Open(url);
  }
}
