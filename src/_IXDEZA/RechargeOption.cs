namespace _IXDEZA
{
    /// <summary>
    /// 支付类型
    /// </summary>
    public enum PayType
    {
        /// <summary>
        /// 微信支付
        /// </summary>
        wechat,
        /// <summary>
        /// 支付宝支付
        /// </summary>
        alipay
    }

    /// <summary>
    /// 充值档次
    /// </summary>
    public enum RechargeOption
    {
        /// <summary>
        /// Tier values start at 1, so the default 0 is not a valid tier.
        /// </summary>
        option900 = 1,

        option6299 = 2
    }
}
