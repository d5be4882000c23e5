namespace _IXDEZA.Net
{
    /// <summary>
    /// 微信登陆结果类型
    /// </summary>
    public enum WxLoginResultType {
        /// <summary>
        /// 正在获取登陆二维码
        /// </summary>
        QrCode,
        /// <summary>
        /// 登陆成功
        /// </summary>
        Succeed,
        /// <summary>
        /// 二维码被扫码
        /// </summary>
        Scan,
        /// <summary>
        /// 登陆被取消
        /// </summary>
        Cancel,
        /// <summary>
        /// 登陆失败
        /// </summary>
        Error
    };
}
