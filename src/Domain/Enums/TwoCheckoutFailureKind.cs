namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

/// <summary>How a call to 2Checkout failed.</summary>
internal enum TwoCheckoutFailureKind
{
    /// <summary>2Checkout answered with a 4xx: a definite refusal.</summary>
    Refused,

    /// <summary>2Checkout answered with a 5xx.</summary>
    ServerError,

    /// <summary>No answer came in time.</summary>
    Timeout,

    /// <summary>The connection could not be made or broke.</summary>
    Unreachable,

    /// <summary>An answer came that could not be read.</summary>
    Unreadable,
}
