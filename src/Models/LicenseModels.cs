namespace evvoVel.Models;

/// <summary>License plan.</summary>
public enum LicensePlan
{
    /// <summary>Local first-run trial.</summary>
    Trial,
    /// <summary>Server-supplied monthly subscription.</summary>
    Monthly,
    /// <summary>Server-supplied yearly subscription.</summary>
    Yearly
}

/// <summary>Server-side order lifecycle.</summary>
public enum LicenseOrderStatus
{
    /// <summary>Payment not confirmed.</summary>
    Pending,
    /// <summary>Payment confirmed.</summary>
    Paid,
    /// <summary>License issued.</summary>
    Issued,
    /// <summary>Service closed.</summary>
    Closed,
    /// <summary>Refunded.</summary>
    Refunded,
    /// <summary>Payment or payment transport failed.</summary>
    Failed
}
