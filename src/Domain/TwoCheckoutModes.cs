using System;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>The single test/live predicate, kept next to <see cref="TwoCheckoutMode"/> rather than repeated.</summary>
internal static class TwoCheckoutModes
{
    /// <summary>
    /// An undefined value cast to the enum throws rather than being taken as test or live.
    /// </summary>
    public static bool IsTest(TwoCheckoutMode mode) => mode switch
    {
        TwoCheckoutMode.Test => true,
        TwoCheckoutMode.Live => false,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Not a defined mode."),
    };
}
