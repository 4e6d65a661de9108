/*
 * Holds one order row for the account center display: plan, amount, status and UTC timestamps,
 * with PaidAtUtc nullable so an unpaid order can carry no payment time.
 */
namespace evvoVel.Models;

/// <summary>
/// 账户中心订单摘要。
/// 用于展示用户下单记录，不定义或改变后端订单协议。
/// </summary>
public sealed class AccountOrderSummary
{
    public string OrderId { get; set; } = string.Empty;

    public LicensePlan Plan { get; set; }

    public decimal Amount { get; set; }

    public LicenseOrderStatus Status { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime ExpiresAtUtc { get; set; }

    public DateTime? PaidAtUtc { get; set; }
}
