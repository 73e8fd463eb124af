namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Exceptions;

using System.Net;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

/// <summary>A call to 2Checkout that did not succeed.</summary>
internal sealed class TwoCheckoutApiException(
    TwoCheckoutFailureKind kind, HttpStatusCode? httpStatus, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public TwoCheckoutFailureKind Kind { get; } = kind;

    /// <summary>The status 2Checkout answered with, or null when no answer came.</summary>
    public HttpStatusCode? HttpStatus { get; } = httpStatus;

    /// <summary>Whether 2Checkout answered with a 4xx, so the call is known to have done nothing.</summary>
    public bool IsDefiniteRefusal => Kind == TwoCheckoutFailureKind.Refused;
}
