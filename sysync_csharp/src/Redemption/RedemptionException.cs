namespace Redemption
{    using System;
     using System.Security.Permissions;

/// <summary>
///  RDO exception
/// </summary>
public class RedemptionException : Exception
{
/// <summary>
/// Creates a new instance of the <see cref="RedemptionException"/> class.
/// </summary>
public RedemptionException() { ;}
}
}
